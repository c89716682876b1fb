// Small working replacement of BannerLib's input library: mods build hotkeys, and BannerLib's sub-module fires them.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.InputSystem;
using TaleWorlds.MountAndBlade;

namespace BannerLib.Input
{
	public enum HotKeyCategory { Action }

	public abstract class HotKeyBase
	{
		public readonly string Id;
		public string DisplayName = "", Description = "", Category = "";
		public InputKey DefaultKey;
		public Func<bool> Predicate = () => true;

		protected HotKeyBase(string id) => Id = id;

		protected internal virtual void OnPressed() { }
	}

	public class HotKeyManager
	{
		public static readonly Dictionary<HotKeyCategory, string> Categories = new Dictionary<HotKeyCategory, string> { [HotKeyCategory.Action] = "Action" };
		public static readonly Dictionary<string, HotKeyBase> HotKeys = new Dictionary<string, HotKeyBase>();
		private readonly List<HotKeyBase> hotKeys = new List<HotKeyBase>();

		public static HotKeyManager Create(string modName) => new HotKeyManager();

		public void Add<T>() where T : HotKeyBase, new() => hotKeys.Add(new T());

		public void Build() => hotKeys.ForEach(hotKey => HotKeys[hotKey.Id] = hotKey);
	}

	public class BannerLibSubModule : MBSubModuleBase
	{
		protected internal override void OnApplicationTick(float dt)
		{
			HotKeyManager.HotKeys.Values.Where(hotKey => TaleWorlds.InputSystem.Input.Pressed.Contains(hotKey.DefaultKey) && hotKey.Predicate())
				.ToList().ForEach(hotKey => hotKey.OnPressed());
		}
	}
}
