/*
 * Turns a change set and a presentation model into a ChatReadResult listing for the client.
 * Callers configure an instance through the With* methods and then call ConvertToListing. Derived
 * settings (pagination, rendering templates, ordering, path segments, base item) sit behind Lazy
 * fields, so each is computed on first read and kept; configuration changed after that read has no
 * effect on it. A listing converts Model.Self into the base item, builds breadcrumb segments, and
 * copies metadata from the publication manifest. It then filters, orders and pages the change
 * elements and converts each one concurrently, adding menu actions. Root and directory entries are
 * enriched from the manifest cache, and a failed lookup is logged as a warning instead of thrown.
 */
using QUASADEX.Commands.Database.Parameters;
using QUASADEX.Commands.Database.Results;
using Security.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Publications.Data;
using Applications.Chat.Manifest;
using Applications.Chat.Data;
using Common;

namespace Applications.Chat.Converters
{
    /// <summary>
    /// Holds per-request state, so a single instance matches one listing. The cached Lazy values
    /// make it unsuitable for reconfiguration and reuse.
    /// </summary>
    internal class ChatChangeSetConverter
    {
        /// <summary>
        /// Reading this builds the value from ValidatePagination once and caches it.
        /// </summary>
        private readonly Lazy<RecordSetPaginationParameters> _pagination;
        /// <summary>
        /// The raw value from WithPagination. When it is null, UsePagination is false, but
        /// Pagination still yields default parameters that ValidateOrderingFunction reads for the
        /// sort key.
        /// </summary>
        private RecordSetPaginationParameters _paginationargument;
        private readonly Lazy<string[]> _renderingtemplates;
        private readonly Lazy<OrderingFunction> _ordering;
        /// <summary>
        /// Caches the Task itself, so awaiting BaseItem repeatedly does not convert Model.Self
        /// again.
        /// </summary>
        private readonly Lazy<Task<ChatItemData>> _baseitem;
        private readonly Lazy<string[]> _segments;

        /// <summary>
        /// Besides adding a template, the value "conversation-item" changes the menu flags that
        /// GetActionsInner builds for the base item.
        /// </summary>
        private string _renderingtemplateargument;

        /// <summary>
        /// When set, this replaces the ordering derived from the pagination sort key.
        /// </summary>
        private OrderingFunction _givenordering;
        
        public ISecurityContext Actor { get; private set; }
        /// <summary>
        /// The "anonymous" fallback is the name that TryReadManifest removes from participant lists
        /// when no actor is set.
        /// </summary>
        public string ActorUserName => Actor?.UserName ?? "anonymous";

        public string BaseURI { get; private set; }
        protected Task<ChatItemData> BaseItem => _baseitem.Value;

        protected string CollectionURI { get; private set; }

        protected RecordSetFilteringParameters Filtering { get; private set; }

        protected bool IsSearchResult => Model is SearchResultPresentationModel;
        
        /// <summary>
        /// Null when there is no model or no cache entry, and ConvertToListing then skips all
        /// manifest metadata.
        /// </summary>
        protected IPublicationManifest Manifest => Model?.CacheEntry?.Manifest;

        protected IManifestCache ManifestCache { get; private set; }

        protected PresentationModel Model { get; private set; }

        /// <summary>
        /// For the navigation aid.
        /// </summary>
        protected string NavigationPath { get; private set; }

        protected OrderingFunction Ordering => _ordering.Value;

        protected RecordSetPaginationParameters Pagination => _pagination.Value;

        protected IFileSystemProjector Projector { get; private set; }
        protected string[] RelativePath { get; private set; }

        protected string[] RenderingTemplates => _renderingtemplates.Value;

        protected string[] Segments => _segments.Value;
        
        /// <summary>
        /// Constant false, so every Trace call in the Validate* methods produces no log entry.
        /// </summary>
        protected bool ShowValidation => false;

        /// <summary>
        /// Depends only on whether a pagination argument was given, not on the computed Pagination
        /// value.
        /// </summary>
        protected bool UsePagination => _paginationargument != null;

        /// <summary>
        /// BaseURI starts as "/", which keeps Segments and the child manifest paths usable when
        /// WithBaseURI is never called.
        /// </summary>
        public ChatChangeSetConverter()
        {
            BaseURI = "/";
            _baseitem = new Lazy<Task<ChatItemData>>(ValidateBaseItem);
            _pagination = new Lazy<RecordSetPaginationParameters>(ValidatePagination);
            _renderingtemplates = new Lazy<string[]>(ValidateRenderingTemplates);
            _ordering = new Lazy<OrderingFunction>(ValidateOrderingFunction);
            _segments = new Lazy<string[]>(ValidateSegments);
        }

        public override string ToString() => GetType().Name;
        
        /// <summary>
        /// The header pads the converter's type name (ToString) to 30 characters so that trace
        /// lines align.
        /// </summary>
        protected void Trace(
            bool      condition, 
            string    message, 
            params object[] data
        )
        {
            if(condition)
            {
                Log.CreateDebug()
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        private void Check(bool condition, string message = null)
        {
            // Uses a generic coded message when the caller supplies none.
            if (!condition) throw new ApplicationException(message ?? "E4952-11: change-set converter check.");
        }

        /// <summary>
        /// A supplied argument object is changed in place. Top is forced to 30 when it is zero or
        /// negative, so Top = 0 or Top = -5 both become 30.
        /// </summary>
        private RecordSetPaginationParameters ValidatePagination()
        {
            var result = _paginationargument ?? new RecordSetPaginationParameters();
            if (0 >= result.Top)
            {
                result.Top = 30;
            }
            Trace(ShowValidation, "M4343-01: using pagination parameters:", result.ToDebugString());

            return result;
        }

        /// <summary>
        /// Returns null when no model is set. Otherwise Model.Self is converted with forbaseitem
        /// true, so its manifest lookup uses BaseURI itself rather than BaseURI plus a name.
        /// </summary>
        private async Task<ChatItemData> ValidateBaseItem()
        {
            if (Model != null)
            {
                var change = Model.Self;

                var result = await ConvertElement(change, forbaseitem: true);
                // Reading RenderingTemplates here triggers template validation, which may throw
                // for a null template.
                result.RenderingTemplates = RenderingTemplates.ToList();

                result.CollectionURI = CollectionURI;
                result.RelativePath = RelativePath?.ToPath();
                result.Actions = GetActions(change, forbaseitem: true).ToList();

                return result;
            }

            return null;
        }

        /// <summary>
        /// The explicit template comes first, followed by the presentation's templates. For
        /// example, "conversation-item" plus a presentation with ["list"] gives
        /// ["conversation-item", "list"]. Any null entry throws.
        /// </summary>
        private string[] ValidateRenderingTemplates()
        {
            var result = new List<string>();
            if (_renderingtemplateargument != null)
            {
                result.Add(_renderingtemplateargument);
            }

            var presentation = Model?.Presentation;
            if (presentation != null)
            {
                result.AddRange(presentation.RenderingTemplates);
            }

            if(result.Any(s => s == null))
            {
                throw new InvalidOperationException("E4383-04: bad rendering template.");
            }
            Trace(ShowValidation, $"M4345-08: using rendering-templates ({result.ToSeparatorList()}).");

            return result.ToArray();
        }

        private string[] ValidateSegments()
        {
            // NavigationPath takes precedence over BaseURI, and the empty string is the last
            // fallback.
            return PathBuilder.Parse(NavigationPath ?? BaseURI ?? "").ToArray();
        }

        /// <summary>
        /// A given ordering always wins. Otherwise "ChangeTime" sorts by change time and any other
        /// key, null included, sorts by name, with direction from SortDescending.
        /// </summary>
        private OrderingFunction ValidateOrderingFunction()
        {
            var result = _givenordering;
            
            if(result is null)
            {
                // Reading Pagination here forces pagination validation even when no pagination
                // argument was given.
                var desc = Pagination.SortDescending;
                switch(Pagination.SortingKey)
                {
                    case "ChangeTime":
                        result = GetOrderingFunction(e => e.ChangeTime, desc);
                        break;

                    // default sorting key
                    default:
                        result = GetOrderingFunction(e => e.Name, desc);
                        break;
                }
            }

            return result;
        }
        
        #region Fluent interface

        /// <summary>
        /// Normalizes to a leading and trailing slash: null becomes "/", and "a/b" becomes "/a/b/".
        /// ConvertElement builds child paths as BaseURI + name, which relies on the trailing slash.
        /// </summary>
        public ChatChangeSetConverter WithBaseURI(string argument)
        {
            argument = argument ?? string.Empty;
            if(!argument.StartsWith("/")) argument = "/" + argument;
            if (!argument.EndsWith("/")) argument += "/";
            BaseURI   = argument;
            return this;
        }

        public ChatChangeSetConverter WithNavigationPath(string argument)
        {
            NavigationPath = argument;
            return this;
        }

        public ChatChangeSetConverter WithPresentationModel(PresentationModel model)
        {
            this.Model = model;
            return this;
        }

        public ChatChangeSetConverter WithPagination(RecordSetPaginationParameters pagination)
        {
            _paginationargument = pagination;
            return this;
        }

        public ChatChangeSetConverter WithCollectionURI(string collectionURI)
        {
            this.CollectionURI = collectionURI;
            return this;
        }
        
        public ChatChangeSetConverter WithProjector(
            IFileSystemProjector projector,
            string[] relativePath
        )
        {
            this.Projector = projector;
            this.RelativePath = relativePath;
            return this;
        }

        public ChatChangeSetConverter WithRenderingTemplate(string renderingTemplate)
        {
            _renderingtemplateargument = renderingTemplate;
            return this;
        }
        
        /// <summary>
        /// Receives the filtered elements and returns them in display order. ExtractChangeSet
        /// applies paging afterwards.
        /// </summary>
        public delegate IEnumerable<Change> OrderingFunction(IEnumerable<Change> argument);

        public ChatChangeSetConverter WithOrdering(ChatChangeSetConverter.OrderingFunction argument)
        {
            _givenordering = argument;
            return this;
        }
        
        public ChatChangeSetConverter WithManifestCache(IManifestCache cache)
        {
            this.ManifestCache = cache;
            return this;
        }

        public ChatChangeSetConverter WithFiltering(RecordSetFilteringParameters filtering)
        {
            this.Filtering = filtering;
            return this;
        }

        public ChatChangeSetConverter WithActor(ISecurityContext actor)
        {
            this.Actor = actor;
            return this;
        }
        #endregion

        /// <summary>
        /// Materializes the lazy iterator so the actions are produced immediately rather than on
        /// later enumeration.
        /// </summary>
        private IEnumerable<object> GetActions(Change change, bool forbaseitem = false, bool isreadonly = false)
        {
            var actions = GetActionsInner(change, forbaseitem: forbaseitem, isreadonly: isreadonly).ToList();
            return actions;
        }

        /// <summary>
        /// Base item actions come from the presentation through ChatMenuFactory. Child actions come
        /// from flags built from the change: container status, plus markers in UserData.
        /// </summary>
        private IEnumerable<object> GetActionsInner(Change change, bool forbaseitem = false, bool isreadonly = false)
        {
            object d;
            if (forbaseitem)
            {
                Func<ChatItemMenuFlags, ChatItemMenuFlags> mff = null;
                // Model is dereferenced without a check. This branch runs from ValidateBaseItem,
                // which only converts when Model is non-null.
                var presentation = Model.Presentation;
                if (_renderingtemplateargument == "conversation-item")
                {
                    // For conversation items, the presentation's read-only state drives both
                    // isreadonly and candelete, so a read-only conversation cannot be deleted.
                    mff = f =>
                    {
                        f.ischatitem = true;
                        f.iscontainer = false;
                        f.isreadonly = presentation.IsReadOnly;
                        f.candelete = !presentation.IsReadOnly;
                        return f;
                    };
                }

                // When mff stays null, the factory applies no flag override.
                foreach(var e in ChatMenuFactory.GetActions(presentation: presentation, change: change, ischild: false, flagsfilter: mff))
                {
                    yield return e;
                }
            }
            else
            {
                var flags = new ChatItemMenuFlags {
                    ischild = true, 
                    iscontainer = change.IsContainer(),
                    candelete = !isreadonly
                };
                d = change.UserData;
                // A collection manager entry marks the child as a root. The "IntermediateFolder"
                // string marker makes it read-only and non-deletable whatever isreadonly says.
                if (d is ICollectionManagerEntry)
                {
                    flags.isroot = true;
                }
                else if ((d as string) == "IntermediateFolder")
                {
                    flags.candelete  = false;
                    flags.isreadonly = true;
                }

                foreach (var e in ChatMenuFactory.GetActions(flags))
                {
                    yield return e;
                }
            }
        }

        /// <summary>
        /// Converts a change set to a Chat listing result entity (for client consumption).
        /// </summary>
        public async Task<ChatReadResult> ConvertToListing(ChangeSet cset)
        {
            // Steps: base item, breadcrumb path, manifest metadata, author fallback, then child
            // items and the pagination totals.
            var result = new ChatReadResult();
            result.BaseURI = BaseURI;
            // This await starts the lazy base-item conversion on first use.
            result.BaseItem = await BaseItem;
            result.CollectionURI = CollectionURI;
            result.Path = new ChatPathSegmentList();
            result.Path.Segments = BuildSegmentList(Segments).ToList();
            // Dereferences BaseItem, so a model must have been set for this call to succeed.
            result.Path.IconRID = result.BaseItem.IconURI;

            var manifest = Manifest;
            if (manifest != null)
            {
                // ManifestKind and CollectionTemplate both come from manifest.Template.
                result.ManifestKind      = manifest.Template.ToString();
                result.Author            = manifest.Author;
                result.References        = DecoratePublicationReferences(manifest.References);
                result.PublicationIdentifier     = manifest.PublicationIdentifier;
                // A default DateTime counts as "no publication date" and gives null. Otherwise the
                // round-trip "O" format is used.
                result.PublicationTimeRT = manifest.PublicationDate == default(DateTime) ? null : manifest.PublicationDate.ToString("O");
                result.CollectionTemplate = manifest.Template.ToString();
                // An explicitly configured collection URI wins over the one stored in the
                // manifest.
                result.CollectionURI = result.CollectionURI ?? manifest.CollectionURI;
                result.MessageIntent = manifest.GetPropertyText("MessageIntent");
            }

            /* If there is no manifest author available, 
               use the base item author. */
            result.Author = result.Author ?? result.BaseItem.Author;

            if (cset != null)
            {
                var elements = ExtractChangeSet(cset);
                // Task.WhenAll runs the child conversions concurrently but returns results in
                // input order, so the sort order survives.
                result.Items = (await Task.WhenAll(elements.Select(ConvertChildElement))).ToList();

                if (UsePagination)
                {
                    result.Pagination = new RecordSetPaginationResult();
                    // Total counts every element that passes the filters before skip and take, so
                    // the client sees the full match count. It filters cset.Elements a second time
                    // to do so.
                    result.Pagination.Total = ApplyFiltering(cset.Elements).Count();
                    result.Pagination.Skip = Pagination.Skip;
                    result.Pagination.Top = Pagination.Top;
                }
            }
            
            return result;
        }

        #region Implementation

        /// <summary>
        /// Uses decimal units with strict thresholds. 1000 gives "1000 B", 1500 gives "1.5 kB",
        /// 10_000 gives "10.0 kB" (10 is not above 10), and 25_000_000 gives "25 MB".
        /// </summary>
        public static string ConvertFileSize(long filesize)
        {
            double filesize_d;
            string suffix;
            string fstring = null;
            if (1000_000_000 < filesize)
            {
                suffix  = "GB";
                filesize_d = (double)filesize / 1000_000_000;
            }
            else if (1000_000 < filesize)
            {
                suffix  = "MB";
                filesize_d = (double)filesize / 1000_000;
            }
            else if (1000 < filesize)
            {
                suffix  = "kB";
                filesize_d = (double)filesize / 1000;
            }
            else
            {
                suffix    = "B";
                fstring   = "0";
                filesize_d = filesize;
            }

            if(null == fstring)
            {
                // Values above 10 drop the decimal place, and smaller ones keep one.
                fstring = 10 < filesize_d ? "0" : "0.0";
            }

            string result = filesize_d.ToString(fstring) + " " + suffix;
            return result;
        }

        public static ChatPathSegmentList ConvertToPathSegmentList(
            string path,
            bool disablenavigation = false,
            bool enablechildselector = false
        )
        {
            // The static counterpart of the breadcrumb built in ConvertToListing, taking an
            // explicit path and navigation switches.
            return new ChatPathSegmentList{
                DisableNavigation = disablenavigation,
                EnableChildSelector = enablechildselector,
                Segments = BuildSegmentList(PathBuilder.Parse(path).ToArray()).ToList()
            };
        }

        /// <summary>
        /// Returns a deferred ordering. OrderBy and OrderByDescending are stable, so ties keep
        /// their input order.
        /// </summary>
        private OrderingFunction GetOrderingFunction<Z>(
            Func<Change, Z> fieldselector,
            bool      descending
        )
        {
            if (descending)
            {
                return c => c.OrderByDescending(fieldselector);
            }

            return c => c.OrderBy(fieldselector);
        }

        /// <summary>
        /// Filters combine with AND. A null Filtering object or an empty filter list returns the
        /// input unchanged.
        /// </summary>
        private IEnumerable<Change> ApplyFiltering(IEnumerable<Change> elements)
        {
            var result = elements;
            var filteringp = Filtering;

            if (filteringp != null && filteringp.Filters.Any())
            {
                foreach(var filterp in filteringp.Filters)
                {
                    // BuildFilterCondition runs while the query is composed, so an unsupported
                    // property throws here, before any element is enumerated.
                    result = result.Where(BuildFilterCondition(filterp));
                }
            }

            return result;
        }

        /// <summary>
        /// Comparisons are strict. ChangeTime is nullable, and lifted comparison with null is
        /// false, so changes without a time fail both filters.
        /// </summary>
        private Func<Change, bool> BuildFilterCondition(RecordSetFilterArgument filter)
        {
            var value = filter.Condition;
            switch(filter.Property)
            {
                case "ChangeTimeAfter":
                    var after = ParseDateTimeFilterArgument(value);
                    return c => after < c.ChangeTime;

                case "ChangeTimeBefore":
                    var before = ParseDateTimeFilterArgument(value);
                    return c => c.ChangeTime < before;

                default:
                    throw new ArgumentException(
                        "E4559-11: change-set filter property " 
                      + filter.Property.Quote() 
                      + " was not supported."
                    );
            }
        }

        /// <summary>
        /// Tries base-36 first, then integer ticks, then general date parsing. A string the base-36
        /// decoder accepts never reaches the later forms.
        /// </summary>
        private DateTime ParseDateTimeFilterArgument(string argument)
        {
            // This is the same encoding ConvertElement writes to ChangeTimeTick, so a client can
            // send that value back as a filter bound.
            if (DateTimeEncoding.TryDecodeBase36(argument, out var result)) return result;
            if (long.TryParse(argument, out var stick)) return new DateTime(stick);
            if (DateTime.TryParse(argument, out result)) return result;
            throw new ArgumentException("E4559-12: datetime argument expected.");
        }

        /// <summary>
        /// Filters, then orders, then pages. Ordering before Skip and Take keeps pages consistent
        /// across requests.
        /// </summary>
        private IEnumerable<Change> ExtractChangeSet(ChangeSet cset)
        {
            var result = cset.Elements;

            result = ApplyFiltering(result);
            result = Ordering(result);

            if (UsePagination)
            {
                result = result
                    .Skip(Pagination.Skip)
                    .Take(Pagination.Top)
                ;
            }
            
            return result;
        }
        
        /// <summary>
        /// Emits a root segment "$" at "/", then one segment per part whose URI covers the parts up
        /// to and including it. For example, ["a", "b"] gives "$", then "a" at the rooted path of
        /// ["a"], then "b" at the rooted path of ["a", "b"].
        /// </summary>
        private static IEnumerable<ChatPathSegment> BuildSegmentList(IEnumerable<string> parts)
        {
            var i = 0;
            yield return new ChatPathSegment {Name = "$", URI = "/"};
            foreach(var part in parts)
            {
                yield return new ChatPathSegment 
                {
                    Name = part,
                    URI  = parts.Take(++i).ToRootedPath()
                };
            }
        }
        #endregion

        /// <summary>
        /// Copies basic fields, encodes the change time, and adds sizes for stream content. Roots
        /// and directories are enriched from the manifest cache, and a kind- and name-based icon is
        /// the fallback.
        /// </summary>
        private async Task<ChatItemData> ConvertElement(Change source, bool forbaseitem)
        {
            var result = new ChatItemData();

            result.Name     = source.Name;
            result.Template = source.Kind.ToString();
            // The cast yields null when the author value is not a string.
            result.Author   = source.R.Author as string;

            if(source.ChangeTime.HasValue)
            {
                var ctime = source.ChangeTime.Value;
                result.ChangeTimeTick = Common.DateTimeEncoding.EncodeBase36(ctime);

                // A readable time next to the base-36 tick, formatted with a 24-hour clock.
                result.ChangeTimeRT = ctime.ToString("yyyy-MM-dd HH:mm:ss");
            }

            var content = source.Content as IStreamContent;
            if (content != null)
            {
                // Unknown sizes become 0. Only file kinds get the formatted size text.
                result.FileSize = content.FileSize.GetValueOrDefault();
                if(source.Kind == Template.file)
                {
                    result.FileSizeRID = Converters.ChatChangeSetConverter.ConvertFileSize(result.FileSize);
                }
            }

            // Manifest lookup happens only for roots and directories and only when a cache is
            // configured.
            if((source.Kind == Template.root || source.Kind == Template.directory) && ManifestCache != null)
            {
                var fullpath = (forbaseitem ? BaseURI : (BaseURI + result.Name));
                await TryReadManifest(result, fullpath);
            }
            
            if(null == result.IconURI)
            {
                // Runs when no manifest icon was set, including when the manifest read failed or
                // was skipped.
                result.IconURI = ContentTypeSelector.GetIconResource(source.Kind, result.Name);
            }

            return result;
        }

        /// <summary>
        /// Fills item fields from the manifest entry at fullpath. Any exception is logged as a
        /// warning, so fields assigned before the failure stay set on the item.
        /// </summary>
        private async Task TryReadManifest(ChatItemData result, string fullpath)
        {
            Check(ManifestCache != null);
            try
            {
                var path = PathBuilder.Parse(fullpath);

                // The "@" entry at the top level gets the inventory icon without consulting the
                // cache.
                if(BaseURI == "/" && result.Name == "@")
                {
                    result.IconURI = ContentTypeSelector.GetIconFromManifestKind("Inventory");
                }
                else
                {
                    var entry = await ManifestCache.GetEntry(path);
                    var manifest = entry.Manifest;
                    if (null != manifest)
                    {
                        result.IconURI = ContentTypeSelector.GetIconFromManifestKind(manifest.ManifestKindText);
                        result.Description = manifest.Description;
                        result.DisplayName = manifest.DisplayName;
                        result.MainContentURI = manifest.GetPropertyText("MainContentURI");
                        result.LogoURI = manifest.GetPropertyText("LogoURI");
                        result.ManifestKind = manifest.Template.ToString();
                        result.RevenueAccountURI = manifest.GetPropertyText("RevenueAccountURI");
                        // Commenting is enabled exactly when the manifest names a revenue account.
                        result.EnableCommentOn = result.RevenueAccountURI != null;
                        // The manifest author replaces the change's author when present.
                        result.Author = manifest.Author ?? result.Author;

                        // Excludes the current actor by user name and turns an empty list into
                        // null.
                        result.ParticipantNames = manifest.AccessControl.GetParticipantNames().Where(p => p != this.ActorUserName).ToList();
                        if (!result.ParticipantNames.Any())
                        {
                            result.ParticipantNames = null;
                        }

                    }
                }

            }
            catch (Exception exc)
            {
                Log.CreateWarning()
                    .WithHeader("W4470-08: failed to read manifest information for " + fullpath.Quote() + ":")
                    .WithExceptionData(exc)
                    .Submit();
            }
        }
        

        /// <summary>
        /// Child entries get menu actions from the child flag branch, never the base item branch.
        /// </summary>
        private async Task<ChatItemData> ConvertChildElement(Change source)
        {
            var result = await ConvertElement(source, forbaseitem: false);

            result.Actions = GetActions(source, forbaseitem: false).ToList();
            
            return result;
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise it sets IconRID in place on each
        /// reference whose identifier parses as a URI, using the last path segment as the name for
        /// the file icon lookup.
        /// </summary>
        private List<PublicationReference> DecoratePublicationReferences(IEnumerable<PublicationReference> references)
        {
            var result = (List<PublicationReference>)null;
            if (references != null && references.Any())
            {
                foreach (var rf in references)
                {
                    var iri = rf.PublicationIdentifier;
                    if (Uri.TryCreate(iri, UriKind.RelativeOrAbsolute, out var uri))
                    {
                        // Absolute URIs use their own segments, and relative identifiers go
                        // through PathBuilder.
                        var segs = uri.IsAbsoluteUri ? uri.Segments : PathBuilder.Parse(iri).ToArray();
                        var name = segs?.LastOrDefault();
                        if (name != null)
                        {
                            rf.IconRID = ContentTypeSelector.GetIconResource(Template.file, name);
                        }
                    }
                }
                // The new list holds the same reference objects that were just updated.
                result = references.ToList();
            }
            return result;
        }
    }
}
