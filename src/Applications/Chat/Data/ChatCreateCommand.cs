using Applications.Chat.Data.Abstract;
using System;
using System.Linq;

namespace Applications.Chat.Data
{
	/// <summary> Command request to create an item in the Chat model. </summary>
	/// <remarks> Action values can take the following forms:
	/// 
	/// Action | Deprecated | Description
	/// ------ | ---------- | -----------
	/// create object | *.new, *.create | Create an object, file or collection.
	/// create publication | | Create an object, file or collection and establish a publication.
	/// create file from object | | Create a new file from the target object.
	/// create file from logical | | Create a new file from the specified logical item.
	/// create file from package | | Create file items from the target object package.
	/// create file from path | | Create file items from the specified file system path.
	/// create file from input | send file, *.file | Create file items from a file uploaded into the container web server.
	/// create servant from object | circle.add | Create a servant workspace using a workspace target.
	/// create servant from publication | | Create a servant workspace using the provided publication target.
	/// update | workspace.update | Update the workspace as indicated by the parameters, not including updating the object.
	/// set property | property.set | Set the value of a custom publication property.
	/// add collection service | | Add a custom collection service.
	/// remove collection service | | Remove a custom collection service.
	/// </remarks>

	public class ChatCreateCommand : ChatCommand
	{
		/// <summary> Describes the action to take. </summary>
		/// <remarks> See remarks section. </remarks>
		public string Action;

		/// <summary> The logical path of the proposed item being created. </summary>
		public string LogicalPath;

		/// <summary> Deprecated. </summary>
		public string LogicalName;
		
		/// <summary> The optional publication properties to use when the action indicates create publication. </summary>
		public PublicationProperties Properties;

		/// <summary> A collection URI to use with the action formats without a external target. </summary>
		public string CollectionTemplate;

		/// <summary> The target in the workspace. </summary>
		public string CollectionURI;

		/// <summary> The storage location of the target object or file package. </summary>
		public string RepositoryLocation;

		/// <summary> Flag indicating that a new object is persistent. </summary>
		public bool MakePersistent;

		/// <summary> Flag used to indicate if the item is optional. If the item exists no action is taken. </summary>
		public bool CreateIf;

		/// <summary> The simple user name of the user requesting the operation. If not given the author o the collection is the operation author. </summary>
		public string Author;

		/// <summary> Describes the presentation directory. </summary>
		public string PresentationDirectory;

		/// <summary> Specifies the discriminator. </summary>
		public string Discriminator;

		/// <summary> Perform a commit of the publication update. </summary>
		public bool UpdatePublication;
	}
}
