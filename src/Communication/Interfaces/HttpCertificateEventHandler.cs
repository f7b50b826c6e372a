namespace Communication.Interfaces
{
	/// <summary>
	/// Asked to judge a client certificate; sets <see cref="HttpCertificateEventArgs.IsTrusted"/>.
	/// </summary>
	public delegate void HttpCertificateEventHandler(object sender, HttpCertificateEventArgs args);
}
