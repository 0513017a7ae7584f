namespace Pelbeza.Handlers.Javascript
{
	/// <summary>
	/// Summary description for JSHandlers.
	/// </summary>
	public delegate void JSDelegate();

	/// <summary>
	/// Calls the page's function fcnName with args, as the main window's JsExec does.
	/// </summary>
	public delegate void JSExecDelegate(string fcnName, string args);
}
