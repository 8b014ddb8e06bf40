/*
 * Defines a value source that can be read as an object, a number or text, each through its own
 * method.
 */
namespace PldConfigurator.Core.Internal
{
	interface IValueSource
	{
		[System.Runtime.CompilerServices.SpecialName]
		object GetValue();

		[System.Runtime.CompilerServices.SpecialName]
		double GetNumber();

		[System.Runtime.CompilerServices.SpecialName]
		string GetText();

	}
}
