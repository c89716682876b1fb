/*
 * Drives GamePart with the text lines a player would type and checks what it prints, mostly the
 * last line of formation orders. Each test sends console output to a fresh StringWriter and resets
 * the static SyncBehavior state, because that state outlives a GamePart. Test parallelization is
 * switched off because Console and these statics are shared. The first Play creates a campaign
 * GamePart, and later calls continue with it unless a test replaces it.
 */
using System;
using System.IO;
using System.Linq;
using BannerLib.Input;
using SaveBattleFormation;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
	private readonly StringWriter screen = new();
	private GamePart game;

	public JobTests()
	{
		Console.SetOut(screen);
		SyncBehavior.Instance = null!;
		// Resets the first eight entries of FormationsSavedCB to their defaults, so nothing
		// carries over from an earlier test.
		Array.Clear(SyncBehavior.FormationsSavedCB, 0, 8);
	}

	private string[] Play(params string[] lines)
	{
		Array.ForEach(lines, (game ??= new GamePart(true)).Act);
		// Returns every non-empty line printed since the test began, not only the lines this call
		// produced.
		return screen.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// Checks only the start of the last printed line, so formations after the named ones may be
	/// left out.
	/// </summary>
	private void Sees(string orders, params string[] lines) => Assert.StartsWith(orders, Play(lines).Last());

	[Fact]
	public void LoadRegistersTheHotkey()
	{
		Play();
		HotKeyBase hotKey = HotKeyManager.HotKeys["EnableHotkey"];
		Assert.Equal(("Follow In Formation", InputKey.K, "Action"), (hotKey.DisplayName, hotKey.DefaultKey, hotKey.Category));
	}

	[Fact]
	public void KTogglesOnlyWithAPlayerAgentAndOffEndsFollowing()
	{
		Play();
		Agent player = Mission.Current.MainAgent!;
		// With no main agent, this first K must not toggle following; the three messages checked
		// below come from the later presses.
		Mission.Current.MainAgent = null;
		Play("k");
		Mission.Current.MainAgent = player;
		Sees("Infantry: Move 0 10 |", "tick 1", "k", "follow 0", "k", "k", "player 5 0", "tick 80");
		Assert.Equal(new[] { "enabled.", "disabled.", "enabled." }, Play().Where(line => line.StartsWith("Following")).Select(line => line.Split(' ')[3]));
	}

	[Fact]
	public void ShiftKSavesOnlyTheSelectedOffsets()
	{
		Sees("Infantry: Move 0 10 | Ranged: Move 7 7 |", "shift k", "select 0", "select 2", "shift k", "place 0 3 4", "place 1 7 7", "k", "follow 0", "follow 1");
		Assert.Equal(new[] { "Follow formation saved for: ", "Follow formation saved for: Infantry;Cavalry" }, Play().Where(line => line.StartsWith("Follow formation")).Take(2));
	}

	[Fact]
	public void FollowMeMovesToTheCurrentOffsetAndSavesIt()
	{
		Sees("Infantry: Charge | Ranged: Move 0 -10 |", "k", "player 5 0", "follow 1");
		Assert.Contains("Follow formation saved for: Ranged", Play());
		Sees("Infantry: Charge | Ranged: Move 5 -10 |", "place 1 7 7", "player 10 0", "charge 1", "follow 1");
	}

	[Fact]
	public void FollowingIsOrderedAgainAtThe75thStillFrameUntilAnotherOrder()
	{
		Sees("Infantry: Move 0 10 | Ranged: Charge |", "k", "follow 1", "charge 1", "follow 0", "player 5 0", "tick 73");
		Sees("Infantry: Move 5 10 | Ranged: Charge |", "tick 1");
	}

	[Fact]
	public void PlayerDeathEndsFollowingUntilANewBattle()
	{
		Sees("Infantry: FollowMe |", "k", "die", "follow 0");
		Sees("Infantry: Move 0 10 |", "battle", "k", "follow 0");
	}

	[Fact]
	public void ACampaignSavesTheOffsetsAndACustomBattleKeepsThemInMemory()
	{
		Sees("Infantry: Move 0 10 |", "select 0", "shift k", "save", "place 0 3 4", "shift k", "load", "place 0 6 8", "k", "follow 0");
		// Dropping the instance and starting a custom game checks that offsets set before stay in
		// memory. The final assertion shows that no SyncBehavior is created outside a campaign.
		SyncBehavior.Instance = null!;
		game = new GamePart(false);
		Sees("Infantry: Move 6 8 |", "select 0", "place 0 6 8", "shift k", "battle", "place 0 3 4", "k", "follow 0");
		Assert.Null(SyncBehavior.Instance);
	}
}
