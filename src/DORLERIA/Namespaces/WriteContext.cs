using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Changes;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using DORLERIA.Extensions;
using DORLERIA.Content.Streams;

namespace DORLERIA.Namespaces
{
	/// <summary>
	/// Applies a filter and a manipulator for single change during the write call.
	/// If manipulator reports failure, the change is not added to the output.
	/// </summary>
	internal class WriteContext : IWriteContext, IDisposable
	{
		/// <summary>
		/// Holds the input change after its stream content has been wrapped for the owner, so it
		/// can differ from the change passed in.
		/// </summary>
		private readonly Change _inputchange;

		private List<Notification> _notifications; // Per-container Modify/Delete notifications.

		/// <summary>
		/// The workspace to which the write operation is writing.
		/// </summary>
		public virtual IDirectedStreamOwner Owner => Root.Owner;

		/// <summary>
		/// The parent context from this context was created.
		/// </summary>
		public WriteContext Parent { get; }

		/// <summary>
		/// The Root manipulation context of all write contexts.
		/// </summary>
		public WriteContext Root { get; }

		/// <summary>
		/// All notifications collected by this context and its children contexts since last 'flush' call. Notifications are collected by both containers and every change operation made under that container (so every change will have an associated notification). Contexts can be used to listen the notifications and choose how to act upon the notification.
		/// </summary>
		public IEnumerable<Notification> Notifications => _notifications;

		/// <summary>
		/// The name of the current change, i.e the name of the change that is manipulated now. Name currently stays constant during manipulation but this can be later changed. <see cref="UpdateOutput(ChangeRadical, ChangeDisposition)"/>
		/// </summary>
		public string Name => InputChange.Name;

		/// <summary>
		/// The path of the current change, i.e the directory names leading to the change being manipulated now. Path stays constant during manipulation.
		/// </summary>
		public IEnumerable<string> Path => GetPath();

		/// <summary>
		/// Write options given at start of write.
		/// </summary>
		public WriteOptions Options { get; }

		/// <summary>
		/// The ChangeContainer that is being filtered on the current context level. Null in root context.
		/// </summary>
		public virtual IChangeContainer Input => _inputchange;

		/// <summary>
		/// The container of the current input change filtered. Null at root context.
		/// </summary>
		public virtual IChangeContainer InputContainer => Parent.Input;

		/// <summary>
		/// The ChangeSet being written.
		/// </summary>
		public virtual ChangeSet InputChangeSet => Root.InputChangeSet;

		/// <summary>
		/// The change being currently manipulated.
		/// </summary>
		public Change InputChange { get { return _inputchange; } }

		/// <summary>
		/// The manipulated change container, i.e the write result container. Null in root context.
		/// </summary>
		public virtual IChangeContainer Output => OutputChange;

		/// <summary>
		/// The output ChangeSet presently being manipulated.
		/// </summary>
		public virtual ChangeSet OutputChangeSet => Root.OutputChangeSet;

		/// <summary>
		/// The container of the current output change being manipulated. Null at root context.
		/// </summary>
		public virtual IChangeContainer OutputContainer => Parent.Output;

		/// <summary>
		/// The change being currently manipulated.
		/// </summary>
		public Change OutputChange { get; private set; }

		/// <summary>
		/// The disposition of the output change.
		/// </summary>
		public ChangeDisposition OutputDisposition => OutputChange.Disposition;

		/// <summary>
		/// Returns the nesting depth of this context, i.e how deep it is at the context stack. Root context has zero nesting depth.
		/// </summary>
		public int NestingDepth => Parent == null ? 0 : Parent.NestingDepth + 1;

		/// <summary>
		/// Returns the current change path as a slash notation ("A/B/C").
		/// </summary>
		public string PathString => Common.PathBuilder.CombineNames(Path, "/");

		/// <summary>
		/// The transfer context given in the write options.
		/// </summary>
		public ITransferContext TransferContext => Options.TransferContext as ITransferContext;

		/// <summary>
		/// Root constructor: Parent stays null and the input change is unset, so members that read
		/// Parent or the input change must be overridden by the root subclass.
		/// </summary>
		protected WriteContext(WriteOptions options)
		{
			Options = options ?? new WriteOptions();
			_notifications = new List<Notification>();
			Root = this;
		}

		/// <summary>
		/// Creates a new write context with given name and change time either from a change source
		/// that has implicit defaults supplied from parent context or explict values supplied.
		/// </summary>
		/// <param name="parent"></param>
		/// <param name="c"></param>
		public WriteContext(WriteContext parent, Change c)
		{
			// Child contexts share the root's options and root, so notifications and transfers
			// always end up at one root.
			Parent = parent ?? throw new ArgumentNullException();
			Options = parent.Options;
			Root = Parent.Root;
			_inputchange = TranslateContent(c);
			// The output starts as a copy of the original change, taken before the content is
			// translated.
			OutputChange = c.Clone(null);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Flush pending notifications to the root context, if any.
			if (_notifications != null)
			{
				// Child notifications move to the root's list; the root clears its own list on
				// dispose, so whoever reads it must do so before disposing.
				if (Parent != null)
				{
					foreach (var it in _notifications)
					{
						Root.EnqueueChange(it);
					}
				}
				_notifications.Clear();
			}
			// Append the current change to the parent change, if any.
			if (Parent != null && OutputContainer != null && OutputChange != null)
			{
				OutputContainer.AddElement(OutputChange);
			}
			OnDisposed();
		}

		[Conditional("VERBOSE")]
		private void Trace(string format, params object[] args)
		{
			Common.Log.Debug(new string(' ', 2 * NestingDepth) + format, args);
		}

		public override string ToString()
		{
			return "AONWC(" + PathString + ")";
		}

		public void DiscardOutput()
		{
			OutputChange = null;
		}

		public void UpdateOutput(ChangeRadical r, ChangeDisposition d)
		{
			// Replaces the output change; the name is kept but any elements already added to the
			// old output are not carried over.
			OutputChange = new Change(OutputChange.Name, r).WithDisposition(d);
			EnqueueChange(new Notification(this, OutputChange.R));
			// Relies on the enum order: modified and any value above it mark the ancestors
			// modified.
			if (ChangeDisposition.modified <= d)
			{
				Parent?.NotifyChildModified();
			}
		}

		public WriteContext GetAncestor(int distance)
		{
			// Distance zero returns this context; a distance larger than the nesting depth hits a
			// null parent.
			return distance == 0 ? this : Parent.GetAncestor(distance - 1);
		}

		public void ScheduleTransfer(IDirectedStreamContent sc)
		{
			var transfer = new StreamContentTransfer(TransferContext, sc, InputChangeSet.Repository, Path);
			ScheduleTransfer(transfer);
		}

		protected virtual void OnDisposed()
		{
		}

		protected virtual void ScheduleTransfer(StreamContentTransfer transfer)
		{
			Root.ScheduleTransfer(transfer);
		}

		/// <summary>
		/// Walks up until it meets an output that is already modified or higher, or a discarded
		/// one, so each ancestor is raised at most once.
		/// </summary>
		private void NotifyChildModified()
		{
			if (OutputChange != null && OutputChange.Disposition < ChangeDisposition.modified)
			{
				// The result of WithDisposition is not assigned here, so this line only works if
				// it changes the change in place.
				OutputChange.WithDisposition(ChangeDisposition.modified);
				Parent?.NotifyChildModified();
			}
		}

		private Change TranslateContent(Change c)
		{
			if (c.Content is IStreamContent e)
			{
				c = c.WithContent(TranslateStreamContent(e));
			}
			return c;
		}

		private DirectedStreamContent TranslateStreamContent(IStreamContent content)
		{
			// Content with no repository picks up the input change set's repository before it is
			// wrapped.
			if (content.SelectedRepository == null)
			{
				content.SetSelectedRepository(InputChangeSet.Repository);
			}
			DirectedStreamContent dcontent;
			if (content is DirectedStreamContent dsc)
			{
				dcontent = dsc;
				// Content already directed to another owner is wrapped again, never changed in
				// place.
				if (!dcontent.IsOwner(Owner))
				{
					dcontent = new DirectedStreamContent(Owner, dcontent);
				}
			}
			else
			{
				dcontent = new DirectedStreamContent(Owner, content);
			}
			return dcontent;
		}

		private IEnumerable<string> GetPath()
		{
			// The root adds no name, so a change directly under the root has a one-element path.
			if (Parent != null)
			{
				foreach(var it in Parent.Path)
				{
					yield return it;
				}
				yield return Name;
			}
			yield break;
		}

		private void EnqueueChange(Notification notify)
		{
			// Dispose clears the list but does not set it to null; this check only matters if the
			// field becomes null some other way.
			if(_notifications == null)
			{
				_notifications = new List<Notification>();
			}
			_notifications.Add(notify);
		}
	}

	/// <summary>
	/// Top of the context tree: it owns the input and output change sets and collects every
	/// scheduled transfer.
	/// </summary>
	internal class WriteContextRoot : WriteContext, IWriteContextRoot
	{
		public override IDirectedStreamOwner Owner { get; }

		private readonly List<StreamContentTransfer> _transfers;
		private readonly ChangeSet _input;
		private ChangeSet _output;

		public IEnumerable<StreamContentTransfer> Transfers => _transfers;
		public override ChangeSet InputChangeSet => _input;
		public override ChangeSet OutputChangeSet => _output;
		public override IChangeContainer Input => _input;
		public override IChangeContainer InputContainer => _input;
		public override IChangeContainer Output => _output;
		public override IChangeContainer OutputContainer => _output;

		public WriteContextRoot(IDirectedStreamOwner owner, ChangeSet cset, WriteOptions options) : base(options)
		{
			Owner = owner ?? throw new ArgumentNullException();
			_transfers = new List<StreamContentTransfer>();
			_input = cset ?? throw new ArgumentNullException();
			// The output starts with the input's header and no elements; child contexts fill it as
			// they are disposed.
			_output = cset.CloneHeader();
			AssignChangeTimeIf();
		}

		protected override void ScheduleTransfer(StreamContentTransfer transfer)
		{
			_transfers.Add(transfer);
		}

		/// <summary>
		/// Gives the output a unique change time only when the input had none, so an existing time
		/// is kept.
		/// </summary>
		private void AssignChangeTimeIf()
		{
			if (_output.ChangeTime == null)
			{
				_output = _output.WithChangeTime(Common.UniqueTimeSource.GetUniqueTime());
			}
		}
	}
}
