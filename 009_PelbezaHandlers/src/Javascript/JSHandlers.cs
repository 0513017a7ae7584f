namespace Pelbeza.Handlers.Javascript
{
	/// <summary>
	/// Summary description for JSHandlers.
	/// </summary>
	public delegate void JSDelegate();
}
