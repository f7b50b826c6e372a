/*
 * Answers mount commands by gathering local, collection and repository status on demand and
 * folding them into one MountResult, which Execute then reports as is, validates, or uses to mount
 * or unmount. The status pieces are lazy tasks wired together in the constructor, and they depend
 * on each other: CurrentStatus awaits LS and CS, CS awaits CollectionURI, and CollectionURI awaits
 * LS when the command gives no URI. Each piece therefore runs at most once per operation, however
 * many steps await it. The mount and unmount actions always pass through MountValidate before
 * their instruction runs. RepositoryVoucherOperation sends voucher actions to a
 * RepositoryControlInstruction and turns the limits it reports into a RepositoryVoucherResult.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Common;
using Common.Collections;
using System.Collections.Generic;
using Applications.Chat.Operations.Abstract;
using DORLERIA;
using DORLERIA.Shell.Model;
using DORLERIA.Interfaces;
using DORLERIA.Repositories;
using Applications.Chat.Data;
using DORLERIA.Publications;
using DORLERIA.Validation;
using Applications.Chat.Exceptions;
using DORLERIA.Repositories.Data;
using DORLERIA.Collections.Data;
using DORLERIA.Manifest;
using DORLERIA.Collections;
using DORLERIA.FileSystems;
using DORLERIA.Publications.Data;
using Applications.Chat.Converters;
using DRATAVEL.Converters;

namespace Applications.Chat.Operations.Implementation;

/// <summary>
/// Provides publication-manifest relative mounting operations.
/// </summary>
/// <remarks>The <i>mount-state</i> including default corresponding to no mount-path nor collection commands. Any operations
/// that need to act on a mounted path, in the event the path is not provided must operate on the default mount-path.</remarks>
internal class MountOperation : Operation
{
    /// <summary>
    /// Each Lazy wraps a validation method bound in the constructor. Because the wrapped value is a
    /// Task, the work starts on first access and every later await reuses the same task, whether it
    /// succeeded or faulted.
    /// </summary>
    private readonly Lazy<Task<LocalStatus>> _local;
    private readonly Lazy<Task<CollectionStatus>> _colstat;
    private readonly Lazy<Task<RepositoryStatus>> _repostat;
    private readonly Lazy<IRepositoryLocator> _repository;
    private readonly Lazy<IMountManager> _mountmanager;
    private readonly Lazy<Task<MountResult>> _current;
    private readonly Lazy<Task<Uri>> _colluri;

    /// <inheritdoc/>
    public override string ActionCode => Command.Action ?? "mount-status";
    /// <summary>
    /// Provides the executable-command issued to the operation.
    /// </summary>
    protected MountCommand Command => (MountCommand)Context.Command;
    /// <inheritdoc/>
    public override string CommandName => "MOUNT";

    #region validation state

    private Task<LocalStatus> LS => _local.Value;
    private Task<CollectionStatus> CS => _colstat.Value;
    private Task<RepositoryStatus> RS => _repostat.Value;
    private Task<Uri> CollectionURI => _colluri.Value;
    private IMountManager MountManager => _mountmanager.Value;
    private Task<MountResult> CurrentStatus => _current.Value;
    private IRepositoryLocator Repository => _repository.Value;
    /// <summary>
    /// An empty Path counts as "not given". In that case MountValidate and ValidateCurrent fall
    /// back to the path where the collection is currently mounted.
    /// </summary>
    private bool IsMountPathGiven => this.Path.Length > 0;

    #endregion

    #region initialization
    /// <summary>
    /// Initialize a new instance
    /// </summary>
    /// <param name="context"></param>
    public MountOperation(OperationContext context) : base(context)
    {
        // Path has to be set before any lazy validation runs, because ValidateLS, ValidateCS,
        // ValidateCurrent and MountValidate all read it.
        this.SetLogicalPath(this.Command.MountPath);

        this._local = new Lazy<Task<LocalStatus>>(ValidateLS);
        this._colstat = new Lazy<Task<CollectionStatus>>(ValidateCS);
        // The lambda reads Repository only when RS is first awaited. So the repository lookup, and
        // its missing-repository exception, happen only if a repository status is actually needed.
        this._repostat = new Lazy<Task<RepositoryStatus>>(() => ValidateRS(this.Repository));
        this._mountmanager = new Lazy<IMountManager>(ValidateMountManager);
        this._repository = new Lazy<IRepositoryLocator>(ValidateRepository);
        this._current = new Lazy<Task<MountResult>>(ValidateCurrent);
        this._colluri = new Lazy<Task<Uri>>(ValidateCollectionURI);
    }

    IMountManager ValidateMountManager()
    {
        // ValidateLS accepts a null result here and then skips the mount-table lookup.
        return Collections.TryGetService<IMountManager>();
    }

    /// <summary>
    /// An explicit Location on the command takes precedence over the default repository. If either
    /// route yields null, an ArgumentException is thrown, and it surfaces wherever Repository is
    /// first read, such as RS, ValidateCS or MountEffectuate.
    /// </summary>
    IRepositoryLocator ValidateRepository()
    {
        IRepositoryLocator retval;
        var location = Command.Location;

        if (location != null)
            retval = RepositoryManager.Lookup(location);
        else
            retval = Collections.DefaultRepository;

        if (retval == null)
            throw new ArgumentException("E4944-07: missing repository specification.");

        Trace(this.ShowValidation, $"M4944-06: using repository {retval.Location.Quote()}.");

        return retval;
    }

    /// <summary>
    /// Builds the local picture from up to three sources, in order. First comes the collection open
    /// under the given path, or, only when no path is given, under the command's URI. Next comes
    /// the first mount-table record for the command's URI. Last comes the manifest, read only if
    /// the collection is mounted.
    /// </summary>
    async Task<LocalStatus> ValidateLS()
    {
        IMountManager mm;

        var result = new LocalStatus();
        var colluri = this.Command.CollectionURI;

        if (this.Path.Length > 0)
        {
            var entry = Collections.OpenCollection(this.Path);

            if (entry != null)
            {
                // If the entry found for the path has a presentation path of a different length,
                // the given path resolved to a collection mounted at another path, and the
                // operation refuses.
                if (this.Path.Length != entry.PresentationPath.Length)
                    throw new ChatOperationException("E4942-16: another collection is already mounted under the given path.");

                this.ApplyCollectionEntry(result, entry);
            }
        }
        else if (colluri != null)
        {
            var entry = Collections.OpenCollectionURI(colluri);

            if (entry != null)
                this.ApplyCollectionEntry(result, entry);
        }

        // The mount table is consulted only when the command names a URI and a mount manager is
        // available. Only the first matching record is used.
        if (colluri != null && (mm = MountManager) != null)
        {
            var query = new MountTableQuery
            {
                CollectionURI = colluri
            };
            var record = (await mm.ReadMountRecords(query)).FirstOrDefault();

            if (record != null)
                this.ApplyMountRecord(result, record);
        }

        // IsMounted is set only from a collection entry's IsReady. A mount-table record on its own
        // never makes the status mounted, so no manifest is fetched in that case.
        if (result.IsMounted)
        {
            var segments = PathBuilder.Parse(result.MountPath);
            var mentry = await Collections.ManifestCache.GetEntry(segments);

            result.Manifest = mentry.Manifest;
        }

        Trace(ShowValidation, $"M4942-17: found local status:", ObjectDebugFormatter.ToDebugString(result));

        return result;
    }

    /// <summary>
    /// Overwrites the status fields with the entry's values. Security and Replication may be
    /// absent, in which case the user name stays null or no repositories are added.
    /// </summary>
    void ApplyCollectionEntry(LocalStatus result, ICollectionManagerEntry entry)
    {
        result.IsMounted = entry.IsReady;
        result.CollectionURI = entry.CollectionURI;
        result.MountPath = entry.PresentationPath.ToRootedPath();
        result.ActorUserName = entry.Security?.UserName;

        var replication = entry.Replication;

        if (replication != null)
            result.Repositories.AddRange(replication.RepositoryBindings);
    }

    /// <summary>
    /// Fields already filled from a collection entry win, because each assignment only fills a
    /// null. Repositories from the record are appended after any replication bindings.
    /// </summary>
    void ApplyMountRecord(LocalStatus result, MountTableRecord record)
    {
        result.CollectionURI = result.CollectionURI ?? record.CollectionURI;
        result.MountPath = result.MountPath ?? record.MountPath;
        result.Repositories.AddRange(LookupRepositoryLocators(record.Repositories));
        result.ActorUserName = result.ActorUserName ?? record.ActorUserName;
    }

    IEnumerable<IRepositoryLocator> LookupRepositoryLocators(IEnumerable<string> urilist)
    {
        // A null URI list gives an empty sequence. The lookups run only when AddRange enumerates
        // the result.
        return (urilist ?? Array.Empty<string>()).Select(u => RepositoryManager.Lookup(u));
    }

    async Task<Uri> ValidateCollectionURI()
    {
        // The command's URI takes precedence. Without one, a path-only command adopts the URI of
        // whatever ValidateLS found mounted at that path.
        var colluri = this.Command.CollectionURI ?? (await LS).CollectionURI;
        var retval = CollectionUriValidator.NormalizeCollectionURI(colluri, true);

        if (retval != null)
            Trace(ShowValidation, $"M4942-20: using collection-uri {retval.ToString().Quote()}.");
        else
            Trace(ShowValidation, "M4943-09: collection-uri not specified.");

        // A null URI is allowed to flow on; ValidateCurrent then reports CanMount as false.
        return retval; // maybe URL being not specified
    }

    /// <summary>
    /// With a URI, records where that collection is presented locally and whether its security can
    /// be acquired through Repository. Without a URI, only the given path, if any, is recorded.
    /// </summary>
    async Task<CollectionStatus> ValidateCS()
    {
        var colluri = (await this.CollectionURI)?.ToString();
        var result = new CollectionStatus() { CollectionURI = colluri };

        if (result.CollectionURI != null)
        {
            var entry = Collections.OpenCollectionURI(colluri);

            if (entry != null)
                result.MountPath = entry.PresentationPath.ToRootedPath();

            try
            {
                // Touching Repository here forces the repository lookup, so a missing repository
                // throws out of this step. IsAvailable is true only when security was obtained.
                var colsec = await DORLERIA.Security.DORLERIASecurityOperations.AcquireCollectionSecurity(Security, colluri, Repository, false);
                result.IsAvailable = colsec != null;
            }
            catch (FileNotFoundException)
            {
            }
        }
        else
            result.MountPath = IsMountPathGiven ? this.Path.ToRootedPath() : null;

        Trace(ShowValidation, $"M4942-19: found collection status:", ObjectDebugFormatter.ToDebugString(result));

        return result;
    }

    async Task<RepositoryStatus> ValidateRS(IRepositoryLocator locator)
    {
        var status = await Collections.Repositories.GetMonitorStatus(locator, false);
        var result = new RepositoryStatus
        {
            Location = status.Location
        };

        // Only the "Write" and "Owner" access levels make the repository writable. A missing
        // session or any other value leaves IsWritable false.
        switch (status.Session?.GeneralAccess)
        {
            case "Write":
            case "Owner":
                result.IsWritable = true;
                break;
        }

        Trace(ShowValidation, $"M4942-23: using repository status:", ObjectDebugFormatter.ToDebugString(result), ObjectDebugFormatter.ToDebugString(status));

        return result;
    }

    async Task<MountResult> ValidateCurrent()
    {
        // Awaits both status tasks together; the individual awaits that follow then return results
        // that are already complete.
        await Task.WhenAll(LS, CS);

        var ls = await LS;
        var cs = await CS;
        var colluri = (await CollectionURI)?.ToString();
        var result = new MountResult()
        {
            CollectionURI = colluri,
            MountPath = this.Path.Length > 0 ? this.Path.ToRootedPath() : ls.MountPath,
            ExistingMountPath = cs.MountPath,
            IsAvailable = cs.IsAvailable,
            IsMounted = ls.IsMounted
        };

        result.MountPathSegments = result.MountPath != null ? ChatChangeSetConverter.ConvertToPathSegmentList(result.MountPath) : null;

        // The first repository known locally (replication bindings first, then mount-record
        // entries) is probed. Without one, the command's or the default repository is used through
        // RS.
        var locator = ls.Repositories.FirstOrDefault();
        var rs = locator != null ? await ValidateRS(locator) : await RS;

        result.MasterLocation = rs.Location;
        result.IsRepositoryWritable = rs.IsWritable;

        result.ActorUserName = Collections.DefaultSecurity?.UserName;

        // At this stage CanMount means only that both a URI and a path are known. MountValidate
        // refines it into the final decision.
        result.CanMount = result.CollectionURI != null && result.MountPath != null;
        result.ManifestKind = ls.Manifest?.ManifestKindText;

        Trace(ShowValidation, $"M4942-22: current mount status:", ObjectDebugFormatter.ToDebugString(result));

        return result;
    }
    #endregion

    #region execution

    /// <inheritdoc/>
    public override async Task Execute()
    {
        // The error is captured so that the finally block can trace both success, with null, and
        // failure.
        Exception error = null;

        try
        {
            var current = await CurrentStatus;

            MountResult result;

            switch (this.ActionCode)
            {
                // "mount-status" is also what ActionCode yields when the command carries no
                // action, so a bare command just reports the current status.
                case "mount-status":
                    result = current;
                    break;
                case "mount-validate":
                    result = MountValidate(current);
                    break;
                case "mount":
                    {
                        var validated = MountValidate(current);

                        result = await MountEffectuate(validated);
                    }
                    break;
                case "unmount":
                    {
                        var validated = MountValidate(current);

                        result = await UnMountEffectuate(validated);
                    }
                    break;
                default:
                    // An unknown action goes through the catch and the finally like any other
                    // failure, so it is traced before being rethrown.
                    throw new NotSupportedException($"E4942-15: mount action {this.ActionCode.Quote()} was not supported.");
            }

            this.AddResult(result);

            return;
        }
        catch (Exception ex)
        {
            error = ex;

            throw ex.PreserveStackTrace();
        }
        finally
        {
            if (ShouldTrace(error))
                TraceResult(Command, error, "U4350-02", this.Path.ToRootedPath(), LogSeverity.network);
        }
    }

    /// <summary>
    /// Starts a fresh result that copies only the URI, availability and repository fields, then
    /// decides between mounted, mountable and creatable. For example, if the collection is mounted
    /// at /a and no path is given, then mountpath is /a and the result is IsMounted with CanMount
    /// false. If the same collection is asked for at /b, CanMount is true and MountPath becomes /b.
    /// </summary>
    MountResult MountValidate(MountResult current)
    {
        var mountpath = this.IsMountPathGiven ? this.Path.ToRootedPath() : current.MountPath;
        var result = new MountResult
        {
            CollectionURI = current.CollectionURI,
            IsAvailable = current.IsAvailable,
            MasterLocation = current.MasterLocation,
            IsRepositoryWritable = current.IsRepositoryWritable
        };

        if (current.IsMounted)
        {
            // Can't re-mount onto the same mount path
            if (mountpath == current.MountPath)
            {
                result.IsMounted = true;
                result.MountPath = current.MountPath;
            }
            else
                result.CanMount = true;
        }
        else
        {
            result.CanMount = current.CanMount;
            // Creation requires four conditions: the collection is not available, a URI is known,
            // the repository is writable, and a path was given explicitly.
            result.CanCreate = !result.IsAvailable && current.CollectionURI != null
                                                   && current.IsRepositoryWritable && this.IsMountPathGiven;
        }

        // The mount path is kept only when a mount or a creation is possible, or, in the branch
        // above, when the collection is already mounted at that same path. Otherwise it stays
        // null.
        if (result.CanMount || result.CanCreate)
            result.MountPath = mountpath;

        return result;
    }

    async Task<MountResult> MountEffectuate(MountResult validated)
    {
        Trace(Verbose, "M4944-10: effectuating mount:", ObjectDebugFormatter.ToDebugString(validated));

        // An already-mounted same-path result has CanMount and CanCreate both false, so mounting
        // it again throws here. Creation is attempted only when the command also sets CreateIf.
        if (!validated.CanMount && !(validated.CanCreate && Command.CreateIf))
            throw new InvalidOperationException("E4943-02: mount not possible.");

        var mount = new CollectionMountInstruction
        {
            CollectionURI = validated.CollectionURI,
            MountPath = validated.MountPath,
            IsPersistent = Command.MakePersistent,
            CreateIf = Command.CreateIf
        };

        var location = validated.MasterLocation;
        // The master location found during status checks decides the repository. Without one, the
        // lazy Repository lookup is used, and it can throw if none is configured.
        var repository = location != null ? RepositoryManager.Lookup(location) : Repository;

        mount.Repositories.Add(repository);
        Trace(true, "M4943-03: CHAT operation MOUNT " + mount.MountPath + " -> " + mount.CollectionURI + " ...", ObjectDebugFormatter.ToDebugString(validated), ObjectDebugFormatter.ToDebugString(mount));

        await mount.ExecuteAsync(this);

        // The clone keeps the validated result unchanged while the returned copy reports the new
        // mounted state.
        var result = validated.Clone();

        result.IsMounted = true;
        result.CanMount = false;

        result.MountPathSegments = ChatChangeSetConverter.ConvertToPathSegmentList(validated.MountPath);

        return result;
    }

    /// <summary>
    /// Unmounts only when MountValidate saw the collection mounted at the requested path. Otherwise
    /// the validated result is returned unchanged and no instruction runs.
    /// </summary>
    async Task<MountResult> UnMountEffectuate(MountResult validated)
    {
        var result = validated.Clone();

        if (result.IsMounted)
        {
            var unmount = new CollectionUnMountInstruction();

            unmount.FileNames.Add(new PathSpecModel(validated.MountPath, false));
            Trace(true, $"M4945-06: CHAT operation UNMOUNT {result.MountPath} -> {result.CollectionURI} ...", ObjectDebugFormatter.ToDebugString(validated), ObjectDebugFormatter.ToDebugString(unmount));

            await unmount.ExecuteAsync(this);

            result.IsMounted = false;
            result.CanMount = true;
        }

        return result;
    }

    #endregion

    sealed class LocalStatus
    {
        public bool IsMounted;
        public string CollectionURI;
        public string MountPath;
        public IPublicationManifest Manifest;
        /// <summary>
        /// Created in the constructor so that both apply methods can append without null checks.
        /// </summary>
        public OrderedSet<IRepositoryLocator> Repositories;
        public string ActorUserName;

        public LocalStatus()
        {
            this.Repositories = new OrderedSet<IRepositoryLocator>();
        }
    }

    sealed class CollectionStatus
    {
        public string CollectionURI;
        public string MountPath;
        /// <summary>
        /// True only when collection security was acquired during ValidateCS.
        /// </summary>
        public bool IsAvailable;
    }

    sealed class RepositoryStatus
    {
        public bool IsWritable;
        public string Location;
    }
}

/// <summary>
/// Runs repository voucher actions: options yields an empty result, while push, setup and inquiry
/// run a repository control instruction and report its capacity and quota figures.
/// </summary>
internal class RepositoryVoucherOperation : Operation
{
    public override string ActionCode => Command.Action;

    public RepositoryVoucherCommand Command => (RepositoryVoucherCommand)Context.Command;

    public override string CommandName => "REPOSITORY";

    public RepositoryVoucherOperation(OperationContext context) : base(context)
    {
    }

    public override async Task Execute()
    {
        Exception error = null;

        try
        {
            // The "voucher-options" action never contacts a repository. Any action not listed
            // throws an ArgumentException, which is traced in the finally block.
            switch (ActionCode)
            {
                case "voucher-options":
                    VoucherOptions();
                    break;
                case "voucher-push":
                case "voucher-setup":
                case "voucher-inquiry":
                    await InvokeRepositoryControl();
                    break;
                default:
                    throw new ArgumentException($"E4962-03: repository voucher action {ActionCode.Quote()} was not supported.");
            }

            return;
        }
        catch (Exception ex)
        {
            error = ex;

            throw ex.PreserveStackTrace();
        }
        finally
        {
            if (ShouldTrace(error))
                TraceResult(Command, error, "R4951-09");
        }
    }

    void VoucherOptions()
    {
        var result = new RepositoryVoucherResult();

        AddResult(result);
    }

    async Task InvokeRepositoryControl()
    {
        // The command's action code is passed through unchanged, so the same method serves push,
        // setup and inquiry.
        var ins = new RepositoryControlInstruction();

        ins.Action = ActionCode;
        ins.ActorUserName = Command.ActorUserName;
        // The locator is resolved from the command's location for each invocation; without one
        // the instruction uses the current repository.
        ins.Repository = Command.Location == null ? null : RM.GetRepositoryLocator(Command.Location);
        ins.CapacityRequested = Command.CapacityRequested;
        ins.QuotaRequested = Command.QuotaRequested;
        ins.VoucherCode = Command.VoucherCode;
        ins.Verbose = true;

        await ins.ExecuteAsync(this);

        var result = new RepositoryVoucherResult()
        {
            CapacityLimit = CapacityConverter.FormatCapacity(ins.CapacityLimit),
            QuotaLimit = CapacityConverter.FormatQuota(ins.QuotaLimit),
            ErrorMessage = ins.ErrorMessage
        };

        // The limits and any error message are always reported, but purchase figures are filled in
        // only when the instruction reports no error.
        if (result.ErrorMessage == null)
        {
            // Either positive limit allows purchase. For example, a capacity limit of 0 and a
            // quota limit of 0 give CanPurchase false and set the used-up indication.
            result.CanPurchase = ins.CapacityLimit > +0 || ins.QuotaLimit > +0;

            if (!result.CanPurchase)
                result.IndicationRID = "{CHAT.R.RepositoryVoucher.UsedUp}";

            result.CapacityPurchased = CapacityConverter.FormatCapacity(ins.CapacityPurchased);
            result.QuotaPurchased = CapacityConverter.FormatQuota(ins.QuotaPurchased);
            // A purchase counts as successful when either purchased amount is positive.
            result.PurchaseSuccessful = ins.CapacityPurchased > +0 || ins.QuotaPurchased > +0;
        }

        AddResult(result);
    }

}  // class RepositoryVoucherOperation
