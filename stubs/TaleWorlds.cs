// Stand-in for Mount & Blade II: Bannerlord's TaleWorlds assemblies: what the mod calls and what the game's part
// (example/, tests/) needs to set a battle up. Module runs sub-modules; messages go to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.Library
{
	public struct Vec2
	{
		public float x, y;

		public Vec2(float x, float y) => (this.x, this.y) = (x, y);

		public float Length => (float)Math.Sqrt(x * x + y * y);
		public Vec2 Normalized() => Length > 0 ? this * (1 / Length) : this;
		public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.x + b.x, a.y + b.y);
		public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.x - b.x, a.y - b.y);
		public static Vec2 operator *(Vec2 a, float f) => new Vec2(a.x * f, a.y * f);
	}

	public struct Vec3
	{
		public float x, y, z;

		public Vec3(Vec2 v, float z) => (x, y, this.z) = (v.x, v.y, z);

		public Vec2 AsVec2 => new Vec2(x, y);
		public bool IsNonZero => x != 0 || y != 0 || z != 0;
	}

	public struct Color { }
}

namespace TaleWorlds.Localization
{
	public class TextObject
	{
		private readonly string text;
		public TextObject(string text) => this.text = text;
		public override string ToString() => text;
	}
}

namespace TaleWorlds.Core
{
	public abstract class GameType { }
	public interface IGameStarter { }
	public class BasicGameStarter : IGameStarter { }
	public class BasicCharacterObject { }

	public class Game
	{
		public readonly GameType GameType;
		public Game(GameType gameType) => GameType = gameType;
	}

	public class InformationMessage
	{
		public readonly string Information;
		public InformationMessage(string information, Color color = default) => Information = information;
	}

	public static class InformationManager
	{
		/// <summary>
		/// Writes to the console, where the game shows the message in its on-screen log; the color
		/// is ignored.
		/// </summary>
		public static void DisplayMessage(InformationMessage message) => Console.WriteLine(message.Information);
		/// <summary>
		/// Writes only the text to the console, where the game shows a timed on-screen notice;
		/// extraTimeInMs and announcer are ignored.
		/// </summary>
		public static void AddQuickInformation(TextObject message, int extraTimeInMs, BasicCharacterObject announcer) => Console.WriteLine(message);
	}
}

namespace TaleWorlds.Engine
{
	public class Scene { }

	public struct WorldPosition
	{
		public readonly Vec3 Position;
		public WorldPosition(Scene scene, Vec3 position) => Position = position;
	}
}

namespace TaleWorlds.InputSystem
{
	public enum InputKey { K, LeftShift, RightShift }

	public static class Input
	{
		/// <summary>
		/// Keys come from these sets, which callers fill, not from a keyboard. Module.Tick empties
		/// Pressed after the sub-modules run, so a press counts for one tick only.
		/// </summary>
		public static readonly HashSet<InputKey> Held = new HashSet<InputKey>(), Pressed = new HashSet<InputKey>();
		public static bool IsKeyDown(InputKey key) => Held.Contains(key);
	}
}

namespace TaleWorlds.SaveSystem
{
	public class SaveableFieldAttribute : Attribute
	{
		public SaveableFieldAttribute(int localSaveId) { }
	}
}

namespace TaleWorlds.CampaignSystem
{
	public class Campaign : GameType { }

	public class CampaignGameStarter : IGameStarter
	{
		public readonly List<CampaignBehaviorBase> Behaviors = new List<CampaignBehaviorBase>();
		public void AddBehavior(CampaignBehaviorBase behavior) => Behaviors.Add(behavior);
	}

	public abstract class CampaignBehaviorBase
	{
		public abstract void RegisterEvents();
		public abstract void SyncData(IDataStore dataStore);
	}

	public interface IDataStore
	{
		void SyncData<T>(string key, ref T data);
	}
}

namespace TaleWorlds.MountAndBlade
{
	public abstract class MBSubModuleBase
	{
		protected internal virtual void OnSubModuleLoad() { }
		protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject) { }
		protected internal virtual void OnApplicationTick(float dt) { }
	}

	public class Module : IDataStore
	{
		private readonly List<MBSubModuleBase> subModules = new List<MBSubModuleBase>();
		/// <summary>
		/// Saves live only in this dictionary while the process runs, where the game writes save
		/// files. ICloneable values are cloned both on save and on load.
		/// </summary>
		private readonly Dictionary<string, object?> save = new Dictionary<string, object?>();
		private IGameStarter starter = null!;
		private bool saving;

		public void LoadSubModule(MBSubModuleBase subModule)
		{
			subModules.Add(subModule);
			subModule.OnSubModuleLoad();
		}

		public void StartGame(GameType gameType)
		{
			var game = new Game(gameType);
			starter = gameType is Campaign ? new CampaignGameStarter() : (IGameStarter)new BasicGameStarter();
			subModules.ForEach(subModule => subModule.OnGameStart(game, starter));
		}

		public void Tick(float dt)
		{
			subModules.ForEach(subModule => subModule.OnApplicationTick(dt));
			Input.Pressed.Clear();
		}

		public void SaveCampaign() => Sync(true);

		public void LoadCampaign()
		{
			StartGame(new Campaign());
			Sync(false);
		}

		private void Sync(bool saving)
		{
			this.saving = saving;
			((CampaignGameStarter)starter).Behaviors.ForEach(behavior => behavior.SyncData(this));
		}

		void IDataStore.SyncData<T>(string key, ref T data)
		{
			if (saving)
			{
				save[key] = Copy(data);
			}
			else if (save.TryGetValue(key, out object? value))
			{
				data = (T)Copy(value)!;
			}
		}

		private static object? Copy(object? value) => value is ICloneable cloneable ? cloneable.Clone() : value;
	}

	public class CustomGame : GameType { }

	public class Mission
	{
		public enum State { NewlyCreated, Continuing }

		public static Mission Current = null!;
		public State CurrentState;
		public Agent MainAgent = null!;
		public readonly Scene Scene = new Scene();
	}

	public class Agent
	{
		public float Health = 100;
		public Team Team = null!;
		public Vec3 Position, Velocity;
	}

	public class Team
	{
		public readonly List<Formation> Formations = new List<Formation>();
		public readonly OrderController PlayerOrderController = new OrderController();
	}

	public class OrderController
	{
		public readonly List<Formation> SelectedFormations = new List<Formation>();
	}

	public enum FormationClass { Infantry, Ranged, Cavalry, HorseArcher, Skirmisher, HeavyInfantry, LightCavalry, HeavyCavalry }

	public class Formation
	{
		public readonly FormationClass FormationIndex;
		public MovementOrder? MovementOrder;
		public readonly List<Agent> Units = new List<Agent>();

		public Formation(FormationClass formationIndex) => FormationIndex = formationIndex;

		public Vec2 CurrentPosition => new Vec2(Units.Average(unit => unit.Position.x), Units.Average(unit => unit.Position.y));

		/// <summary>
		/// Both exclude flags are ignored, unlike the game, which honours them. The unit nearest
		/// averagePosition is returned, or null when Units is empty.
		/// </summary>
		public Agent? GetMedianAgent(bool excludeDetachedUnits, bool excludePlayer, Vec2 averagePosition) =>
			Units.OrderBy(unit => (unit.Position.AsVec2 - averagePosition).Length).FirstOrDefault();
	}

	public enum OrderType { Move, FollowMe, Charge }

	public class MovementOrder
	{
		public readonly OrderType OrderType;
		public readonly WorldPosition Target;

		public MovementOrder(OrderType orderType, WorldPosition target = default) => (OrderType, Target) = (orderType, target);

		public static MovementOrder MovementOrderMove(WorldPosition position) => new MovementOrder(OrderType.Move, position);
	}
}
