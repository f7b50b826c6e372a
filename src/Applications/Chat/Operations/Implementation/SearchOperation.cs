/*
 * Runs a text search and reports the matches. The search text is parsed into anchors, search
 * repositories are taken from the preferences service when one exists, and a SearchTask runs
 * against the default repository. Each returned manifest header is then turned into a presentation
 * through the manifest cache, all in parallel. Optional command filters narrow the presentations,
 * and their search results are collected into one SearchResultCollection.
 */
using Applications.Chat.Operations.Abstract;
using DORLERIA.Publications.Data;
using QUASADEX.Commands.Database.Parameters;
using Applications.Chat.Manifest;
using Applications.Chat.Data;
using Applications.Chat.Manifest.Presentations;
using DORLERIA;
using Applications.Chat.Converters;
using Common;
using Common.Collections;
using System;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Manifest;
using DORLERIA.Repositories;
using DORLERIA.Publications;
using Security.Context;

namespace Applications.Chat.Operations.Implementation;

/// <summary>
/// Provides the functionality of the SEARCH command-operation.
/// </summary>
internal class SearchOperation : Operation
{
    #region primary operation

    /// <inheritdoc/>
    public override string ActionCode => this.Command.Action ?? "standard";

    /// <summary>
    /// Provides the executable-command issued to the operation.
    /// </summary>
    public SearchCommand Command { get; }

    /// <inheritdoc/>
    public override string CommandName => "SEARCH";

    /// <inheritdoc/>
    public SearchOperation(OperationContext context) : base(context)
    {
        // The command is cast once here, so a command of the wrong type fails at construction
        // instead of during Execute.
        this.Command = (SearchCommand)context.Command;
    }
    #endregion

    protected bool ShowSearch => false;

    /// <inheritdoc/>
    public override async Task Execute()
    {
        Exception error = null;
        ISecurityContext security = Collections.DefaultSecurity;

        try
        {
            var anchors = KeywordConverter.ParseSearchText(Command.SearchText);

            Trace(ShowSearch, $"M4439-08: search {Command.SearchText.Quote()}:", ObjectDebugFormatter.ToDebugString(anchors));

            // Stays null when no preferences service is registered. The reported repository
            // locations are then an empty list.
            OrderedSet<IRepositoryLocator>? repositories = null;
            var rpm = Collections.TryGetService<IRepositoryPreferences>();

            if (rpm != null)
            {
                var repolist = await rpm.GetSearchRepositories();

                repositories = new OrderedSet<IRepositoryLocator>(repolist);
            }

            var sresult = await new SearchTask(Collections.DefaultRepository, security)
                               .WithRepositories(repositories)
                               .WithAnchors(anchors)
                               .Start();
            var publications = sresult.Manifests;

            Trace(ShowSearch , $"W4384-03: process search-results ({sresult.Manifests?.Count()}):", ObjectDebugFormatter.ToDebugString(publications));

            // Produces one presentation per returned manifest header, in the same order.
            var mresult = await AcquireSearchResult(publications);

            // Provide additional filtering beyond any the SearchTask underwent 
            var filter = BuildFilter(Command.Filtering);

            if (filter != null)
                mresult = mresult.Where(filter).ToArray();

            Trace(ShowSearch, $"W4384-07: process manifests ({mresult.Length}):", ObjectDebugFormatter.ToDebugString(new { Presentations = mresult.Select(m => new { m.Title, m.SearchResult, Type = m.GetType().Name }).ToList() }));

            var result = new SearchResultCollection()
            {
                Repositories = new RepositoryList()
                {
                    Locations = (repositories ?? Enumerable.Empty<IRepositoryLocator>()).Select(r => r.Location).ToList()
                },
                Results = mresult.Select(m => m.SearchResult).OfType<SearchResult>().ToList()
            };

            this.AddResult(result);

            Trace(this.Verbose, $"M4379-19: CHAT operation SEARCH:", ObjectDebugFormatter.ToDebugString(Command), ObjectDebugFormatter.ToDebugString(Context.Result));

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
                TraceResult(Command, error, "M4879-22", Command.SearchText);
        }
    }

    /// <summary>
    /// Chains filters with a short-circuit AND. Composing f and then g gives a =&gt; f(a)
    /// &amp;&amp; g(a), so g never runs on items that f rejects.
    /// </summary>
    Func<IPresentation, bool>? ComposeFilter(Func<IPresentation, bool>? left, Func<IPresentation, bool> right)
    {
        if (left == null)
            return right;
        else
        {
            #region composite filter
            return a => left(a) && right(a);
            #endregion
        }
    }

    /// <summary>
    /// Returns null when filtering is null or lists no filters, meaning everything is kept.
    /// "ContactsOnly" is the only recognised property, and any other property aborts the whole
    /// search with an ArgumentException.
    /// </summary>
    Func<IPresentation, bool>? BuildFilter(RecordSetFilteringParameters filtering)
    {
        Func<IPresentation, bool>? result = null;

        foreach (var filter in filtering?.Filters ?? Enumerable.Empty<RecordSetFilterArgument>())
        {
            switch (filter.Property)
            {
                case "ContactsOnly":
                    result = ComposeFilter(result, e => e is ContactPresentation);
                    break;
                default:
                    throw new ArgumentException($"E5108-27: filter property {filter.Property.Quote()} was not supported.");
            }
        }

        return result;
    }

    async Task<IPresentation[]> AcquireSearchResult(PublicationManifestHeader[] publications)
    {
        #region parallel
        // WhenAll keeps the input order. If any single cache lookup fails, the whole result
        // faults.
        return await Task.WhenAll(publications.Select(SearchToManifestCache));
        #endregion
    }

    async Task<IPresentation> SearchToManifestCache(PublicationManifestHeader p)
    {
        // The cache path has two segments: "~" followed by the Base32 form of the manifest's
        // content key.
        string[] path = { "~", p.ContentKey.ToBase32() };
        var entry = await Server.Collections.ManifestCache.GetEntry(path);
        var result = PresentationFactory.GetPresentation(entry);

        return result;
    }
}
