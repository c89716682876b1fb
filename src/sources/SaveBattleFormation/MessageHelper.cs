/*
 * Thin wrappers over InformationManager. DisplayNotification posts a quick-information notice tied
 * to a character, and DisplayMessage posts a log message, optionally colored. The TextObject
 * overloads pass the object straight to notifications but convert it to a string for messages.
 */
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace SaveBattleFormation
{
	internal static class MessageHelper
	{
		internal static void DisplayNotification(string msg, BasicCharacterObject character)
		{
			InformationManager.AddQuickInformation(new TextObject(msg), 0, character);
		}

		internal static void DisplayNotification(TextObject textObj, BasicCharacterObject character)
		{
			InformationManager.AddQuickInformation(textObj, 0, character);
		}

		internal static void DisplayMessage(string msg)
		{
			InformationManager.DisplayMessage(new InformationMessage(msg));
		}

		internal static void DisplayMessage(TextObject textObj)
		{
			InformationManager.DisplayMessage(new InformationMessage(textObj.ToString()));
		}

		internal static void DisplayMessage(string msg, Color color)
		{
			InformationManager.DisplayMessage(new InformationMessage(msg, color));
		}

		internal static void DisplayMessage(TextObject textObj, Color color)
		{
			InformationManager.DisplayMessage(new InformationMessage(textObj.ToString(), color));
		}
	}
}
