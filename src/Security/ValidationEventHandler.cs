namespace Security
{
	/// <summary>
	/// Handles a validation event, such as a request to trust an untrusted key.
	/// </summary>
	public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);
}
