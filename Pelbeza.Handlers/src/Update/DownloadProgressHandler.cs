namespace Pelbeza.Handlers.Update
{
	/// <summary>
	/// DownloadProgressHandler is a delegate used to post the download progressbar
	/// informations.
	/// </summary>
	public delegate void DownloadProgressHandler(object sender, DownloadEventArgs e);
}
