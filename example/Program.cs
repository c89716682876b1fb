// The game's part: loads the mod that SubModule.xml names, opens a battle and takes the player's actions, one a line.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BannerLib.Input;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.InputSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

public class GamePart
{
	/// <summary>
	/// This one Module holds every sub-module, ticks them in load order and keeps campaign saves in
	/// memory between save and load.
	/// </summary>
	private readonly Module module = new();
	private readonly bool campaign;
	private Agent player = null!;

	public static void Main(string[] args)
	{
		// Any argument equal to "custom" starts a custom game; otherwise it is a campaign, the
		// only mode in which save and load are accepted.
		var game = new GamePart(!args.Contains("custom"));
		while (Console.ReadLine() is string line)
		{
			game.Act(line);
		}
	}

	public GamePart(bool campaign)
	{
		this.campaign = campaign;
		XElement subModule = XElement.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml"));
		// Reads the value attribute of the first element with that name anywhere in SubModule.xml;
		// First throws when there is no such element.
		string Value(string name) => subModule.Descendants(name).First().Attribute("value")!.Value;
		Type type = System.Reflection.Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, Value("DLLName"))).GetType(Value("SubModuleClassType"))!;
		// Loaded ahead of the mod, so in each tick BannerLib's sub-module fires hot keys before
		// the mod's own OnApplicationTick runs.
		module.LoadSubModule(new BannerLibSubModule());
		module.LoadSubModule((MBSubModuleBase)Activator.CreateInstance(type)!);
		module.StartGame(campaign ? new Campaign() : (GameType)new CustomGame());
		Battle();
	}

	private void Battle()
	{
		// Each battle gets a new player and team with one charging unit per formation: infantry at
		// (0,10), ranged at (0,-10) and cavalry at (10,0). A formation's list index is the number
		// that commands take.
		player = new Agent { Team = new Team() };
		foreach (var (formationClass, x, y) in new[] { (FormationClass.Infantry, 0, 10), (FormationClass.Ranged, 0, -10), (FormationClass.Cavalry, 10, 0) })
		{
			var formation = new Formation(formationClass) { MovementOrder = new MovementOrder(OrderType.Charge) };
			formation.Units.Add(new Agent { Position = new Vec3(new Vec2(x, y), 0) });
			player.Team.Formations.Add(formation);
		}

		Mission.Current = new Mission { MainAgent = player };
		// One tick runs while the mission is still in its default NewlyCreated state, before it is
		// set to Continuing.
		module.Tick(0.016f);
		Mission.Current.CurrentState = Mission.State.Continuing;
	}

	public void Act(string line)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// A word that is not a number throws FormatException, and a missing word throws
		// IndexOutOfRangeException. Formation() with an index past the list throws
		// ArgumentOutOfRangeException. The catch below turns all three into "unknown".
		int Number(int index) => int.Parse(words[index]);
		Formation Formation() => player.Team.Formations[Number(1)];
		// Every accepted line runs one frame unless "tick n" sets n; when n is zero or less, no
		// frame runs.
		int frames = 1;
		try
		{
			switch (words[0])
			{
				case "k": Input.Pressed.Add(InputKey.K); break;
				// Shift is held only until this line ends, and K stays pressed only until the next
				// tick clears it.
				case "shift" when words[1] == "k": Input.Held.Add(InputKey.LeftShift); Input.Pressed.Add(InputKey.K); break;
				case "select": player.Team.PlayerOrderController.SelectedFormations.Add(Formation()); break;
				case "follow": Formation().MovementOrder = new MovementOrder(OrderType.FollowMe); break;
				case "charge": Formation().MovementOrder = new MovementOrder(OrderType.Charge); break;
				case "player": player.Position = new Vec3(new Vec2(Number(1), Number(2)), 0); break;
				case "place": Formation().Units[0].Position = new Vec3(new Vec2(Number(2), Number(3)), 0); break;
				case "tick": frames = Number(1); break;
				case "die": player.Health = 0; break;
				case "battle": Battle(); break;
				// Outside a campaign, save and load fall through to default and are reported as
				// unknown.
				case "save" when campaign: module.SaveCampaign(); break;
				// Loading starts the game again, so a new battle is set up after it.
				case "load" when campaign: module.LoadCampaign(); Battle(); break;
				default: throw new FormatException();
			}
		}
		catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentOutOfRangeException)
		{
			Console.WriteLine($"unknown: {line}");
			// An unknown line runs no frame and prints no orders.
			return;
		}

		for (; frames > 0; frames--)
		{
			module.Tick(0.016f);
		}

		Input.Held.Clear();
		// Prints each formation's class and order, as in "Infantry: Move 5 10 | Ranged: Charge";
		// tests read this line.
		Console.WriteLine(string.Join(" | ", player.Team.Formations.Select(formation => $"{formation.FormationIndex}: {Order(formation.MovementOrder!)}")));
	}

	/// <summary>
	/// A Move order shows its target's x and y with at most two decimals. So 7 prints 7, 2.5 prints
	/// 2.5, and -0.001 rounds to zero and prints 0 through the third section rather than -0. Other
	/// orders print their type name.
	/// </summary>
	private static string Order(MovementOrder order) => order.OrderType == OrderType.Move
		? $"Move {order.Target.Position.x:0.##;-0.##;0} {order.Target.Position.y:0.##;-0.##;0}"
		: order.OrderType.ToString();
}
