/*
 * Declares two string constants, each equal to the text of its own name.
 */
namespace Garvovex.Connectors.SDK.Common
{
	public class RegisteredTypeNames
	{
		public const string ConnectionEditorController = "ConnectionEditorController";
		public const string SelectEditorController = "SelectEditorController";
	}
}
