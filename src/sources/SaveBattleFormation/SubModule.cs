/*
 * Makes player formations given a Follow Me order hold a fixed offset from the player instead of
 * clustering around them. Loading registers the hotkey, and campaign games add SyncBehavior, which
 * keeps offsets in campaign save data. Each application tick in a mission consumes the hotkey
 * flag: with Shift held it records offsets for the selected formations, otherwise it toggles the
 * feature. While the feature is on, a Follow Me order becomes a Move order to the player's
 * position plus that formation's stored offset, and the order is reissued as the player moves.
 * Offsets live on SyncBehavior.Instance when it exists, otherwise in its static arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BannerLib.Input;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace SaveBattleFormation
{
    public class MySubModule : MBSubModuleBase
	{
		/// <summary>
		/// Per-slot count of ticks where the formation's median agent stood still. The slot is the
		/// formation's position in Team.Formations.
		/// </summary>
		private readonly int[] ticks = new int[8];

		/// <summary>
		/// Slots whose Follow Me order has been turned into offset-keeping Move orders.
		/// </summary>
		private readonly bool[] isFollowings = new bool[8];

		/// <summary>
		/// Static so the hotkey can set it without an instance; cleared once it has been consumed.
		/// </summary>
		private static bool togglePressed;
		/// <summary>
		/// Latched when the player dies, so the mission is ignored until the next mission is newly
		/// created.
		/// </summary>
		private bool playerDied;

		private bool enabled;

		protected override void OnSubModuleLoad()
		{
			HotKeyManager manager = HotKeyManager.Create("SaveBattleFormation");
			manager.Add<EnableHotkey>();
			manager.Build();
		}

		protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
		{
			if (game.GameType is Campaign)
			{
				((CampaignGameStarter)gameStarterObject).AddBehavior(new SyncBehavior());
			}
		}

		protected override void OnApplicationTick(float dt)
		{
			var mission = Mission.Current;
			if (mission == null)
			{
				return;
			}

			if (mission.CurrentState == Mission.State.NewlyCreated)
			{
				playerDied = false;
				return;
			}

			if (playerDied)
			{
				return;
			}

			Agent mainAgent = Mission.Current.MainAgent;
			if (mainAgent == null)
			{
				return;
			}

			// After death the tick goes on, but with enabled false it stops at the enabled check
			// unless a toggle arrives in the same tick.
			if (mainAgent.Health == 0)
			{
				playerDied = true;
				enabled = false;
				EndFollowing();
			}

			if (togglePressed)
			{
				togglePressed = false;
				// Shift+key saves offsets without changing the enabled state.
				if (Input.IsKeyDown(InputKey.LeftShift) || Input.IsKeyDown(InputKey.RightShift))
				{
					Team? playerTeam = mainAgent.Team;
					if (playerTeam == null)
					{
						return;
					}

					string formationsString = string.Empty;
					IEnumerable<Formation?> teamFormations = playerTeam.Formations;
					// index is the position within Formations, which keys the offset arrays, while
					// the message shows FormationIndex.
					for (int count = teamFormations.Count(), index = 0; index < count; index++)
					{
						Formation? formation = teamFormations.ElementAt(index);
						if (formation != null && playerTeam.PlayerOrderController.SelectedFormations.Contains(formation) &&
						    formation.MovementOrder != null)
						{
							GetWorldPositionToMoveTo(mainAgent, formation, index);
							formationsString += $"{formation.FormationIndex};";
						}
					}

					// Drops the trailing separator, so "0;2;" prints as "0;2"; if nothing was
					// saved, an empty list prints.
					MessageHelper.DisplayMessage(
						$"Follow formation saved for: {(formationsString.Length > 0 ? formationsString.Substring(0, formationsString.Length - 1) : formationsString)}");
				}
				else
				{
					enabled = !enabled;

					if (enabled)
					{
						MessageHelper.DisplayMessage("Following in formation enabled.");
					}
					else
					{
						EndFollowing();
						MessageHelper.DisplayMessage(
							"Following in formation disabled.");
					}
				}
			}

			if (!enabled)
			{
				return;
			}

			IEnumerable<Formation?>? formations = mainAgent.Team.Formations;

			for (int index = 0, count = formations.Count(); index < count; index++)
			{
				Formation? formation = formations.ElementAt(index);
				if (formation == null)
				{
					continue;
				}

				MovementOrder? movementOrder = formation.MovementOrder;
				if (movementOrder == null)
				{
					continue;
				}

				OrderType orderType = movementOrder.OrderType;
				if (isFollowings[index])
				{
					// Any new order other than Move, for example one the player gives, ends
					// following for this slot.
					if (orderType != OrderType.Move)
					{
						isFollowings[index] = false;
						continue;
					}

					var medianAgent = formation.GetMedianAgent(true, true, formation.CurrentPosition);
					// Ticks are counted only while the median agent is not moving. The counter is
					// not reset when it moves, so reissuing waits for 75 still ticks in total.
					if (medianAgent != null && !medianAgent.Velocity.IsNonZero)
					{
						ticks[index]++;
						if (ticks[index] == 75)
						{
							ticks[index] = 0;
							// Re-targets the stored offset around the player's current position,
							// so a player who moved leaves the formation in need of a new spot.
							WorldPosition positionToMove = SyncBehavior.Instance == null
								? GetWorldPositionToMoveTo(mainAgent, SyncBehavior.DirectionsCB[index],
									SyncBehavior.DistancesCB[index])
								: GetWorldPositionToMoveTo(mainAgent, SyncBehavior.Instance.Directions[index],
									SyncBehavior.Instance.Distances[index]);
							formation.MovementOrder = MovementOrder.MovementOrderMove(positionToMove);
						}
					}
				}
				else
				{
					if (orderType == OrderType.FollowMe)
					{
						isFollowings[index] = true;
						// Uses the offset already saved for this slot if there is one. Otherwise
						// it records the current offset, which sends the formation to where it
						// already stands.
						WorldPosition positionToMove = SyncBehavior.Instance == null
							? SyncBehavior.FormationsSavedCB[index]
								? GetWorldPositionToMoveTo(mainAgent, SyncBehavior.DirectionsCB[index],
									SyncBehavior.DistancesCB[index])
								: GetWorldPositionToMoveTo(mainAgent, formation, index)
							: SyncBehavior.Instance.FormationsSaved[index]
								? GetWorldPositionToMoveTo(mainAgent, SyncBehavior.Instance.Directions[index],
									SyncBehavior.Instance.Distances[index])
								: GetWorldPositionToMoveTo(mainAgent, formation, index);
						formation.MovementOrder = MovementOrder.MovementOrderMove(positionToMove);
						MessageHelper.DisplayMessage(
							$"Follow formation saved for: {formation.FormationIndex}");
					}
				}
			}
		}

		private void EndFollowing()
		{
			// Clears only the following flags; counters and saved offsets are kept.
			for (int index = 0; index < 8; index++)
			{
				isFollowings[index] = false;
			}
		}

		/// <summary>
		/// Stores the formation's offset from the player in slot i and returns the point it
		/// describes. For example, a formation at (10,5) with the player at (7,1) gives direction
		/// (0.6,0.8) and distance 5, which maps back to (10,5) at the player's height.
		/// </summary>
		private WorldPosition GetWorldPositionToMoveTo(Agent mainAgent, Formation formation, int i)
		{
			Vec3 playerPos = mainAgent.Position;
			Vec2 playerPos2 = playerPos.AsVec2;
			Vec2 offset = formation.CurrentPosition - playerPos2;
			Vec2 normalized = offset.Normalized();
			float distance = offset.Length;

			if (SyncBehavior.Instance == null)
			{
				SyncBehavior.DirectionsCB[i] = normalized;
				SyncBehavior.DistancesCB[i] = distance;
				SyncBehavior.FormationsSavedCB[i] = true;
			}
			else
			{
				SyncBehavior.Instance.Directions[i] = normalized;
				SyncBehavior.Instance.Distances[i] = distance;
				SyncBehavior.Instance.FormationsSaved[i] = true;
			}

			Vec2 position = playerPos2 + normalized * distance;
			return new WorldPosition(Mission.Current.Scene, new Vec3(position, playerPos.z));
		}

		/// <summary>
		/// Rebuilds the target from a saved offset around the player's current position; height
		/// comes from the player, not the terrain.
		/// </summary>
		private WorldPosition GetWorldPositionToMoveTo(Agent mainAgent, Vec2 dir, float distance)
		{
			Vec3 playerPos = mainAgent.Position;
			Vec2 position = playerPos.AsVec2 + dir * distance;
			return new WorldPosition(Mission.Current.Scene, new Vec3(position, playerPos.z));
		}

		internal static void TogglePressed()
		{
			togglePressed = true;
		}
	}

	/// <summary>
	/// Campaign behavior holding one saved offset per formation slot. Its constructor publishes the
	/// newest instance through Instance.
	/// </summary>
	internal class SyncBehavior : CampaignBehaviorBase
	{
		internal static SyncBehavior Instance = null!;

		[SaveableField(1)] private bool[] formationsSaved = new bool[8];

		[SaveableField(2)] private float[] distances = new float[8];

		[SaveableField(3)] private Vec2[] directions = new Vec2[8];

		/// <summary>
		/// Used whenever Instance is null; they are not synced, so they hold offsets only while the
		/// program runs.
		/// </summary>
		internal static bool[] FormationsSavedCB = new bool[8];
		internal static float[] DistancesCB = new float[8];
		internal static Vec2[] DirectionsCB = new Vec2[8];

		internal SyncBehavior()
		{
			Instance = this;
		}

		public override void RegisterEvents()
		{
		}

		/// <summary>
		/// If syncing throws, the exception is swallowed and the arrays keep whatever they held
		/// before.
		/// </summary>
		public override void SyncData(IDataStore dataStore)
		{
			try
			{
				dataStore.SyncData("formationsSaved", ref formationsSaved);
				dataStore.SyncData("distances", ref distances);
				dataStore.SyncData("directions", ref directions);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Exposes the arrays themselves, so callers write offsets into the data that gets saved.
		/// </summary>
		internal bool[] FormationsSaved => formationsSaved;

		internal float[] Distances => distances;

		internal Vec2[] Directions => directions;
	}
}
