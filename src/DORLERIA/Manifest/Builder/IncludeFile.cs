using System;
using System.IO;
using DORLERIA.FileSystems;
using DORLERIA.Changes;
using DORLERIA.Content;

namespace DORLERIA.Manifest.Builder
	{///<summary>IncludeFile represents an include file.</summary>
	/// <summary>
	/// Base for the entries IncludeFiles collects. The change is fixed at construction; the
	/// disposition can change later.
	/// </summary>
	public abstract class IncludeFile
		{///<summary>Disposition represents the file disposition.</summary>
		///<value>The IncludeDisposition instance.</value>
		///<remarks>This value may be set on the object initializer.</remarks>
		public IncludeDisposition Disposition {get;set;}

		///<summary>Element represents the file system element instance.</summary>
		///<value>The Element instance.</value>
		public Change Element {get;}

		///<summary>Name represents the link name.</summary>
		///<value>The target element's name.</value>
		public string Name =>Element.Name;
		
		///<summary>Creates a new instance with the specified argument and name.</summary>
		///<param name="e">The import element.</param>
		public IncludeFile(Change e)
			{Element	= e;
			}
		}
			
	///<summary>ProjectorIncludeFile represents an include file backed by a file system projector.</summary>
	public class ProjectorIncludeFile : IncludeFile
		{///<summary>Projector represents the DORLERIA file system projector.</summary>
		/// <summary>
		/// Projector and RelativePath are checked for null in the constructor, so URI and later
		/// reads of the file can rely on them.
		/// </summary>
		public IFileSystemProjector Projector {get;}

		///<summary>RelativePath represents the file system relative path of the file element.</summary>
		///<value>The relative path string instance.</value>
		public string RelativePath {get;}

		///<summary>URI represents the URI of the file element.</summary>
		///<value>The file element's absolute URI.</value>
		public string URI=>Projector.URI + "/" + RelativePath;
		
		///<summary>Creates a new instance with the specified file system element
		///and backing file system projector.</summary>
		///<param name="e">The associated file or folder element.</param>
		///<param name="projector">The projector owning the file system element.</param>
		///<param name="relpath">Creates a new instance with the specified files system element,
		///the projector hosting the element, and the relative path within the projector's file system
		///where the definition of the element resides.</param>
		public ProjectorIncludeFile(Change e, IFileSystemProjector projector, string relpath) : base(e)
			{Projector	= projector ?? throw new ArgumentNullException("projector");
			// RelativePath is the path inside the projector's file system, which may differ from
			// Name, the last part of the change.
			RelativePath= relpath ?? throw new ArgumentNullException("relpath");
			}
		}
	
	///<summary>Represents a static file included for a publication.</summary>
	///<remarks>Static include files are used to specify a content for a publication that is not backed by a projector.
	///This class is used for such purpose.</remarks>
	public class StaticIncludeFile : IncludeFile
		{///<summary>Creates a new static include file instance.</summary>
		///<param name="name">The file name.</param>
		///<param name="content">The file content.</param>
		public StaticIncludeFile(string name, Stream content) : base(CreateElement(name, content))
			{
			}
		
		///<summary>Creates a new change for the specified file name and content stream.</summary>
		///<param name="name">The target name.</param>
		///<param name="content">The file content stream.</param>
		///<returns>A new change instance.</returns>
		private static Change CreateElement(string name, Stream content)
			{return ChangeSetFactory.File(name, new AdHocStreamContent(content, true));
			}
		}
	}
