namespace PldConfigurator.Core.Logged
{
	/// <summary>Base of the logged models; the processor uses no member of it.</summary>
	public abstract class LoggedModel { }
}
