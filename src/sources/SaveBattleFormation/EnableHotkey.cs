/*
 * Defines the hotkey, K by default, that toggles following in formation. Pressing it only sets a
 * flag in MySubModule, which acts on it during its next application tick.
 */
using System;
using BannerLib.Input;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;

namespace SaveBattleFormation
{
    internal class EnableHotkey : HotKeyBase
    {
	    public EnableHotkey() : base("EnableHotkey")
	    {
		    DisplayName = "Follow In Formation";
		    Description = "Toggle mode for units to follow the player relative to the player's position at the time the order to follow was given.";
		    DefaultKey = InputKey.K;
		    Category = HotKeyManager.Categories[HotKeyCategory.Action];
			// The key is only live while a mission exists and has a player-controlled main agent.
			Predicate = () => IsKeyActive();
	    }

	    private bool IsKeyActive()
	    {
		    return Mission.Current?.MainAgent != null;
	    }

	    protected override void OnPressed()
	    {
		    MySubModule.TogglePressed();
	    }
    }
}
