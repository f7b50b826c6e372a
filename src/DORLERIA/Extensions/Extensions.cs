/*
 * Extension helpers for building, walking, filtering and printing trees of changes, plus I/O
 * helpers for namespaces. Change sets and changes are both containers whose Elements form the
 * tree. Most tree walks use an explicit stack of enumerators rather than recursion, and the
 * results are new change sets built from CloneHeader copies of the source. The namespace helpers
 * wrap INamespaceIO.Read and Write with ReadOptions presets to stat, list, snapshot, open or
 * create entries by path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Common;
using DORLERIA.Interfaces;
using DORLERIA.Changes;
using DORLERIA.Content;
using DORLERIA.Content.Attributes;
using DORLERIA.Content.Streams;
using DORLERIA.Namespaces;
using DORLERIA.Comparers;
using DORLERIA.Streams;

namespace DORLERIA.Extensions
{

        #region - ChangeExtensions -
   
    /// <summary>
    /// Fluent builders, path wrapping, depth-first filtering and debug formatting for change trees.
    /// </summary>
    public static class ChangeExtensions 
    {
        /// <summary>
        /// Optional hook used by ToDebugString to turn a stream content's Source into readable
        /// text; when it is unset or returns null, nothing extra is printed.
        /// </summary>
        public static Func<string,string> SourceDecoder { get; set; }        

        /// <summary>
        /// Null changes are ignored so that callers can chain optional elements.
        /// </summary>
        public static T WithElement<T>( this T u, Change c ) where T : IChangeContainer { if( c != null ) u.AddElement(c); return u; }
        public static T WithFile<T>( this T u, string rn, object content = null ) where T : IChangeContainer { u.AddElement( ChangeSetFactory.File(rn,content: content) ); return u; }
        public static T WithAttribute<T>( this T u, string rn, object content = null ) where T : IChangeContainer { u.AddElement( ChangeSetFactory.Attribute(rn,content:content) ); return u; }
        public static T WithDirectory<T>( this T u, string rn, object content = null ) where T : IChangeContainer { u.AddElement( ChangeSetFactory.Directory(rn) ); return u; }

        public static T WithElements<T>( this T u, IEnumerable<Change> changes ) where T : IChangeContainer 
        {  
            if( changes != null )
                foreach( var c in changes )
                    u.AddElement( c );

            return u; 
        }

        /// <summary>
        /// Counts every change in the tree, but not a ChangeSet root itself; e.g. a change set
        /// holding one directory with two files gives 0 + (1 + 1 + 1) = 3.
        /// </summary>
        public static int TotalCount( this IChangeContainer container )
        {
            return ( container is ChangeSet ? 0 : 1 ) + container.Elements.Sum(e=>e.TotalCount());
        }

        /// <summary>
        /// Each path step picks the first child whose name is exactly equal to the step; a missing
        /// step yields null. With an empty path the start itself is returned, cast to Change.
        /// </summary>
        public static Change ExtractChange( this IChangeContainer start, IEnumerable<string> path )
        {
            foreach( var name in path )
            {
               start = start.Elements.Where(e=>e.Name==name).FirstOrDefault();

               if( start == null )
                    break;
            }

            return start as Change;
        }

        public static Change ExtractChange( this IChangeContainer start, string path )
        {
            return ExtractChange( start, PathBuilder.Parse(path) );
        }

        /// <summary>
        /// Wraps the change in one new container per path name, built from the innermost name
        /// outward; e.g. path a, b around x gives a{ b{ x } }. An empty path returns the change as
        /// it is.
        /// </summary>
        public static Change  PrependPath( this Change change, IEnumerable<string> path, Template kind = Template.invalid )
        {
            Change c  = change;
            foreach( var n in path.Reverse() )
                c = ChangeSetFactory.Any(n, kind).WithElement(c);
            return c;
        }

        public static Change  PrependPath( this Change c, string path )
        {
            return PrependPath( c, path.SplitPath() );
        }

        /// <summary>
        /// The source is snapshotted with ToList when enumeration starts; each change has its times
        /// removed, and its children are processed the same way and re-added.
        /// </summary>
        public static IEnumerable<Change> WithNoTimes( this IEnumerable<Change> changes )
        {
            foreach( var change in changes.ToList() )
            {
                yield return change.WithNoTimes()
                                    .WithElements( change.Elements.WithNoTimes() )
                                    ;
            }
        }

        /// <summary>
        /// Only directory-kind changes are altered and descended into; any other change is yielded
        /// unchanged together with its whole subtree.
        /// </summary>
        public static IEnumerable<Change> WithNoDirectoryTimes( this IEnumerable<Change> changes )
        {
            foreach( var change in changes.ToList() )
            {
                if( change.Kind == Template.directory )
                    yield return change.WithNoTimes()
                                    .WithElements( change.Elements.WithNoDirectoryTimes() )
                                    ;
                else
                    yield return change;
            }
        }

        /// <summary>
        /// extract attribute text without materializing it as a stream (this method does not 
        /// materialize content streams whereas the regular AttributeExtensions do).
        /// 
        /// This method is intended for quick operations. It returns the first value only.
        /// Linq operations would be preferred to repeated calls followed by loops.
        /// </summary>
        public static string GetAttributeText( this Change c, string name )
        {
            // Attributes whose content is not TextContent are skipped, and null is returned when
            // no matching text attribute exists.
            return c.Elements
                    .Where( e=>e.Kind == Template.attribute && e.Name == name )
                    .Select(e=>e.Content)
                    .OfType<TextContent>()
                    .Select(t=>t.Text)
                    .FirstOrDefault()
                    ;
        }

        public static bool IsUserVisible( this Change c ) => c == null ? false : c.Kind.IsUserVisible();
        public static bool IsFile( this Change c ) => c == null ? false : c.Kind == Template.file; 
        public static bool IsContainer( this Change c ) => c.Kind.IsContainer(); 

                //
                // Supporting
                //
                
            public static ChangeSet PrependPath( this ChangeSet cset, string path ) => PrependPath( cset, PathBuilder.Parse(path),Template.invalid );
    
            /// <summary>
            /// A null or empty path returns the same instance, not a copy. Otherwise the innermost
            /// new node receives all top-level elements of the set; e.g. path a, b over elements
            /// e1, e2 gives a header copy holding a{ b{ e1, e2 } }.
            /// </summary>
            public static ChangeSet  PrependPath( this ChangeSet cset, IEnumerable<string> path, Template kind = Template.invalid )
            {
                if( path == null || !path.Any() )
                    return cset;

                var c  = cset.CloneHeader();
                Change x = null;
            
                foreach( var n in path.Reverse() )
                {
                    var y = ChangeSetFactory.Any(n, kind);
                    // Only the first node built (the last path name) takes the original elements;
                    // every later node wraps the previous one.
                    y = x == null ? y.WithElements(cset.Elements) : y.WithElement(x);
                    x = y;
                }

                c.AddElement(x);
                return c;
            }
        
                //
                // Finds exact match for path and returns containing change.
                //
                
            public static ChangeSet FilterPath( this ChangeSet cset, IEnumerable<string> path  )
            {
                // Path steps are compared with FileNameComparer, not with exact string equality as
                // in ExtractChange.
                var cmp = new FileNameComparer();
                var filter = path.ToArray();
                var root = cset.CloneHeader();
                
                Stack<StackEntry> stack = new Stack<StackEntry>();

                stack.Push( new StackEntry(cset.Elements) );

                do
                {
                    var entry = stack.Peek();

                    if( !entry.It.MoveNext() )
                    {
                        stack.Pop();
                    }
                    else
                    {
                        // Depth is the level of the element just advanced to, 0 for the top-level
                        // elements of the set.
                        int  depth = stack.Count-1;

                        if( depth < filter.Length )
                        {
                            // While still inside the filter path, a name mismatch skips the
                            // element; continue jumps to the loop condition, which holds because
                            // the stack is not empty here.
                            if( cmp.Compare( entry.Name, filter[ depth ] ) != 0 )
                                continue;
                        
                            // Every element matching this step is followed, so several same-named
                            // siblings are all searched.
                            stack.Push( new StackEntry( entry.It.Current.Elements ) );
                        }   
                        else
                            root.AddElement( entry.It.Current );
                    }
                }   
                while( stack.Count > 0 );

                return root;
            } 

                //
                // NOTE: This method uses a stack of queues (the queue used by AddElement is the internal "elements" property, and hence
                // it's not restricted by the read options.
                //

            public static ChangeSet Filter( this ChangeSet cset, ChangeSetFilter filter, bool includeancestors = false  )
            {
                // The result starts as a header copy, and accepted changes are rebuilt beneath it
                // in their original nesting.
                var root = cset.CloneHeader();
                filter = filter ?? ((u)=>true);

                Stack<StackEntry> stack = new Stack<StackEntry>();
                stack.Push( new StackEntry(cset.Elements){ Result = root } );

                // One argument object is reused and overwritten for every change, so a filter
                // should not keep references to it after it returns.
                var x = new ChangeSetFilterArgs();
                x.ChangeSet = cset;

                do
                {
                    var entry = stack.Peek();

                    if( entry.It.MoveNext() )
                    {
                        var thischange = entry.It.Current;

                        // The stack is read top first, so Reverse yields names from the root down
                        // to the current change. The query is deferred and reflects the live stack
                        // when it is evaluated.
                        x.Path = stack.Select(e=>e.Name).Reverse();
                        x.Change = thischange; 
                        
                        if( includeancestors )
                            x.Ancestors = stack.Skip(1).Select(e=>e.It.Current).ToArray();

                        if( filter(x) )
                        {
                            // The filter may replace x.Change, and the clone of that replacement
                            // is what enters the result.
                            var newChange = x.Change.Clone();
                            entry.Result.AddElement(newChange);

                            // Children are still enumerated from the original change, while their
                            // copies go under the new one. A rejected change is not pushed, so its
                            // whole subtree is dropped.
                            stack.Push( new StackEntry( thischange.Elements ){ Result = newChange } );
                        }                        
                    }
                    else
                        stack.Pop();
                }   
                while( stack.Count > 0 );

                return root;
            } 

            /// <summary>
            /// Pairs a change enumerator with the result container that accepted copies of its
            /// changes are added to; only Filter sets Result.
            /// </summary>
            private class StackEntry
            {
                public IEnumerator<Change> It;
                public IChangeContainer Result;

                /// <summary>
                /// The name of the element the enumerator currently points at.
                /// </summary>
                public string Name        => It.Current == null ? null : It.Current.Name;

                public StackEntry( IEnumerable<Change> elist )
                {
                    It = elist.GetEnumerator();
                }
            }
    
                //
                // Auxiliary embellishments
                //
        
            public static ChangeSet  CloneHeader( this ChangeSet original )
            {
                // Copies header fields and Source into a new empty set; elements are not copied.
                var c = ChangeSetFactory.CreateChangeSet();
                
                c.Author        = original.Author;
                c.ChangeTime    = original.ChangeTime;
                c.ID            = original.ID;
                c.Repository    = original.Repository;                    
                c.AllowAggregate    = original.AllowAggregate;                    
                c.BindingSource     = original.BindingSource;
                c.Origin            = original.Origin;

                return c.WithSource( original.Source ); // full url
            }

        
            public static ChangeSet  Clone( this ChangeSet original )
            {
                // A header copy that receives the original top-level elements.
                return original.CloneHeader().WithElements( original.Elements );
            }

            public static ChangeSet AddElement( this ChangeSet cset, string rn, Template kind = Template.directory, object content = null )
            {
                var split = rn.SplitPathInfo();
                // The named change, with the given kind and content, is wrapped in containers for
                // each part of the container path; those wrappers use the default Template.invalid
                // kind.
                var c = PrependPath( new Change(split.Name,kind).WithContent( content ), split.Container );
                cset.AddElement( c );
                return cset;
            }

            public static ChangeSet  WithNoTimes( this ChangeSet original )
            {
                // Clears the set's own change time as well as the times throughout its elements.
                return original.CloneHeader().WithChangeTime(null)
                                    .WithElements( original.Elements.WithNoTimes() );
            }

            public static ChangeSet  WithNoDirectoryTimes( this ChangeSet original )
            {
                return original.CloneHeader().WithChangeTime(null)
                                    .WithElements( original.Elements.WithNoDirectoryTimes() );
            }

            public static ChangeSet WithRepository( this ChangeSet cset, IStreamRepository repository ) 
            {
                // Sets the repository in place and returns the same instance for chaining.
                cset.Repository = repository; // helpful for foreign language interface (python)
                return cset;
            }        

            public static ChangeSet WithRepositoryDEPREC( this ChangeSet cset, IStreamRepository repository ) 
            {
                // Every change is kept; stream contents with no selected repository get this one.
                // The returned set is a filtered copy, but the contents are changed where they
                // are.
                return cset.Filter( e=>
                    {
                        var sc = e.Change.Content as IStreamContent;
                        if( sc != null && sc.SelectedRepository == null )
                            sc.SetSelectedRepository( repository );

                        return true;
                    }
                );
            }
            
            public static ChangeSet WithDigestOnlyStreamContent( this ChangeSet cset )
            {
                // Stream contents that carry a Source are swapped for static contents holding only
                // the original digest and file size; contents without a Source are left as they
                // are.
                return cset.Filter( (e) => 
                {
                    var c = e.Change;
                    var sc = c.Content as IStreamContent;

                    if( sc != null )
                        if( sc.Source != null ) // only when there's a URL attached...
                        {
                            sc = new StaticStreamContent( sc.OriginalDigest, sc.FileSize, null, false );
                            e.Change = c.WithContent( sc );
                        }

                    return true;
                } );
            }

            public static IEnumerable<IStreamContent> ExtractStreamContents( this ChangeSet cset )
            {
                List<IStreamContent> result = new List<IStreamContent>();
                
                // Filter is used only to visit every change in depth-first pre-order; the copied
                // set it returns is discarded.
                cset.Filter( (e) => 
                {
                    var sc = e.Change.Content as IStreamContent;
                    if( sc != null )
                        result.Add( sc );

                    return true;
                } );

                return result;
            }

            public static bool HasPendingWrites( this ChangeSet cset, bool verbose = false )
            {
                // A deferred query over the extracted list; the pending test is null-safe, so
                // contents with no PendingWrite do not count.
                var procrastinators = cset.ExtractStreamContents()
                                        .OfType<IDirectedStreamContent>()
                                        .Where(e=>e.PendingWrite?.IsPending == true)
                                        ;

                if( procrastinators.Any() && verbose )
                    Log.Debug("W2466-15: change-set has pending writes:\n" + procrastinators.Select( e=>"- " + e?.ToString() ).ToSeparatorList("\n"));

                return procrastinators.Any();
            }
            
        #endregion 
    
        #region - Default Matcher -
        // Selection of change elements

        public static ChangeSet ExtractChangeSet( this Change start, IEnumerable<string> path )
        {
            // Null when the path does not resolve; otherwise a new set holding the found change.
            ChangeSet result = null;
            var source = start.ExtractChange(path);

            if( source != null )
                result = ChangeSetFactory.CreateChangeSet().WithElement( source );

            return result;
        }

        #endregion
   
        #region - Traversal -

        /// <summary>
        /// Descends while each level has exactly one element and yields its name; e.g. a{ b{ x, y }
        /// } yields a, b, and a{ f } yields a, f.
        /// </summary>
        public static IEnumerable<string> GetCommonPrefixPath( this IChangeContainer cc )
        {
            while( cc != null )
            {
                var it = cc.Elements.GetEnumerator();

                // Cleared first so that the loop ends unless exactly one element is found.
                cc = null;

                if( it.MoveNext() )
                {
                    var e = it.Current;
                    if( !it.MoveNext() )
                    {
                        yield return e.Name;
                        cc = e;
                    }
                }
            }
        }

        #endregion

        #region - Serialization -

        public static bool ShowExtendedDiagnostic
        {
            // Always true, so the extended diagnostics below are always written.
            get { return true; }
        }

        /// <summary>
        /// Renders one change as fixed-width columns: indented name (48), kind (12), incarnation
        /// and change time in round-trip format (28 each). Stream content adds dynamic flag, short
        /// digest, size, quoted type name and the first 16 characters of Source. Children follow in
        /// braces.
        /// </summary>
        public static string ToDebugString( this Change c, int depth = 0 )
        {
            string t = new string(' ', 2 * depth );

            var s = new StringBuilder();

                s.Append( (t+c.Name).PadRight( 48 ) );
                s.Append( " " );
                s.Append( c.Kind.ToString().PadRight(12) );
                s.AppendFormat("{0,-28}", c.Incarnation?.ToString("O") );
                s.Append( " " );
                s.AppendFormat("{0,-28}", c.ChangeTime?.ToString("O") );

                if( c.R.Content != null )
                {
                    var sc = c.R.Content as IStreamContent;
                    if( sc != null )
                    {
                        s.Append( " " );
                        s.Append( sc.IsDynamic ? "D" : " " );
                        s.Append( ' ' );
                        s.Append( ( sc.OriginalDigest == null ? "(null)" : DigestFormatter.To7String( sc.OriginalDigest ) ).PadRight(8) );
                        s.Append( ' ' );
                        s.Append( ( sc.FileSize == null ? "(null)" : sc.FileSize.Value.ToString() ).PadLeft(7) );
                        s.Append( ' ' );
                        s.Append( sc.GetType().Name.SQLIDQuote().PadRight(30) );
                        s.Append( ' ' );
                        
                        var src = sc.Source ?? string.Empty;
                        s.Append( src.Length < 16 ? src : src.Substring(0,16) );

                        // Decoded source text, when there is any, goes on its own line after the
                        // columns.
                        var decoded = SourceDecoder?.Invoke( src );
                        if( decoded != null )
                        {
                            s.AppendLine();
                            s.AppendLine( decoded );
                        }
                    }
                }

                if( ShowExtendedDiagnostic )
                {
                    var bs = c.BindingSource as IEnumerable<string>;
                    if( bs != null )
                    {
                        s.AppendLine();
                        s.Append( t + " → " + bs.ToSeparatorList() );
                    }

                    if( c.Disposition != ChangeDisposition.none )
                    {
                        s.AppendLine();
                        s.Append( " • disposition [" + c.Disposition.ToString() + "]" );
                    }

                    if( c.IsFrozen )
                    {
                        s.AppendLine();
                        s.Append( " • frozen" );
                    }
                }

            // Children are printed only when Elements is a ChangeCollection; the braces sit at
            // this change's indent and each child one level deeper.
            if( c.Elements is ChangeCollection && 0 < ((ChangeCollection)c.Elements).Count )
            {
                s.AppendLine();
                s.Append( ToDebugString( (ChangeCollection)c.Elements, depth ) );
            }

            return s.ToString();
        }

        /// <summary>
        /// Wraps children in braces indented by depth and renders each child one level deeper;
        /// there is no newline after the closing brace.
        /// </summary>
        internal static string ToDebugString( this ChangeCollection cc, int depth )
        {
            string t = new string(' ', 2 * depth );
            StringBuilder s = new StringBuilder();
            
            s.AppendLine( t + "{" );
            
            foreach( var e in cc )
                s.AppendLine( e.ToDebugString( depth + 1 ) );
            
            s.Append( t + "}" );

            return s.ToString();
        }

        /// <summary>
        /// Header line with ID, snapshot flag, time and repository, then bound repository locations
        /// and the aggregate flag, then the elements starting at depth 0.
        /// </summary>
        public static string ToDebugString( this ChangeSet cs )
        {
            var s = new StringBuilder();

            s.Append( "changeset(" + cs.ID );

            if( cs.IsSnapshot  )
                s.Append( ", snapshot" );

            if( cs.ChangeTime != null )
                s.Append( ", " + cs.ChangeTime.Value.ToString("O") );

            if( cs.Repository != null ) 
                s.Append( ", repository(" +cs.Repository?.ToString() + ")" );

            s.AppendLine(")");

            if( cs.BindingSource is IRepositoryBindingSource )
            {
                foreach( var repo in ((IRepositoryBindingSource)cs.BindingSource).GetRepositories() )
                    s.AppendLine( " → " + repo.Location );
            }

            if( cs.AllowAggregate )
                s.AppendLine( " • allow aggregate" );

            if( cs.Elements is ChangeCollection )
                s.Append( ToDebugString( (ChangeCollection)cs.Elements, 0 ) );

            return s.ToString();
        }

        #endregion
    }

        // === NamespaceIO -> NamespaceExtensions ===

    #region - NamespaceExtensions -
        // Generic I/O level convenience API

    public static class NamespaceExtensions 
    {

            // === I/O Extensions ===

        public static void Write( this INamespaceIO n, IEnumerable<ChangeSet> csetlist )
        {
            // Writes the sets one at a time in enumeration order.
            foreach( var cset in csetlist )
                n.Write(cset);
        }

        public static T WithChangeSet<T>( this T n, ChangeSet cset) where T : INamespaceIO
        {
            // Write's return value is ignored; the namespace itself is returned for chaining.
            n.Write(cset);
            return n;
        }

            // === Node clustering ===

        public static INamespaceNode ToNode( this INamespaceIO n )
        {
            return new NamespaceNode( n );
        }

            // === Auxiliary ===

        public static string GetID( this INamespaceIO argument )
        {
            // Unlabelled namespaces get an ID built from their hash code, which is not guaranteed
            // to be unique.
            return argument is INamespaceWithLabel ? 
                        ((INamespaceWithLabel)argument).Label : 
                        "X3422-02/" + argument.GetHashCode().ToString();
        }

        public static Change GetStats( this INamespaceIO io, string path )
        {
            // Takes the last top-level element of a depth-0 read that includes the path itself;
            // null if the read or its elements are null or empty. Unlike the sequence overload,
            // the result is not cloned.
            return io.Read( new ReadOptions() { Path = path.SplitPath(), MaximumDepth = 0, IncludeSelf = true } )?.Elements?.LastOrDefault();
        }

        public static bool Exists( this INamespaceIO io, string path )
        {
            return Exists( io, path.SplitPath() );
        }

        public static bool Exists( this INamespaceIO io, IEnumerable<string> path )
        {
            var exists = false;
            // A change that exists but whose kind is not user-visible counts as absent.
            var c = GetStats( io, path);

            if( c != null && c.Kind.IsUserVisible() )
                exists = true;

            return exists;
        }

            // === Extractor helper functions ===

        public static Change GetStats( this INamespaceIO io, IEnumerable<string> path )
        {
            var c = io.Read( new ReadOptions( path ) { MaximumDepth = 0, IncludeSelf = true } )?.Elements?.LastOrDefault();
            // The found change is cloned before being returned.
            c = c == null ? null : c.Clone();
            return c;
        }

        public static ChangeSet GetChildren( this INamespaceIO n, string path = null )
        {
            // A depth-0 read without IncludeSelf.
            return n.Read( new ReadOptions() { Path = path.SplitPath(), MaximumDepth = 0 } );
        }

        public static ChangeSet GetChildren( this INamespaceIO n, IEnumerable<string> path )
        {
            return n.Read( new ReadOptions( path ) { MaximumDepth = 0 } );
        }

        public static ChangeSet GetSnapshot( this INamespaceIO n, string path = null )
        {
            // No depth limit is set, so ReadOptions' default depth applies.
            return n.Read( new ReadOptions() { Path = path.SplitPath() } );
        }

        public static ChangeSet GetSnapshot( this INamespaceIO n, IEnumerable<string> path, bool includeself = false, bool includedeleted = false )
        {
            return n.Read( new ReadOptions( path ) { IncludeSelf = includeself, IncludeDeleted = includedeleted } );
        }

        public static Stream OpenStream( this INamespaceIO n, string path )
        {
            // A null result, from a missing path or from content that is not a stream, becomes
            // FileNotFoundException.
            Stream s = OpenStream(n, n.GetStats( path ) );

            if( s == null )
                throw new FileNotFoundException("unable to resolve path \"" + path + "\" to a stream." );

            return s;
        }

        public static Stream OpenStream( this INamespaceIO n, IEnumerable<string> path )
        {
            Stream s = OpenStream(n, n.GetStats( path ) );

            if( s == null )
                throw new FileNotFoundException("unable to resolve path " + ( "[" + n + "]" + path.ToSeparatorList("/") ).Quote() + " to a stream." );

            return s;
        }

        private static Stream OpenStream( this INamespaceIO n, Change c )
        {
            Stream s = null;

            Log.Warning("TODO: [NamespaceExtensions.OpenStream] deprectroute!!");

            if( c != null )
            {
                // Dynamic content with IsDynamic false falls through to the stream-content branch
                // if it is also stream content.
                if( c.Content is IDynamicStreamContent && ((IDynamicStreamContent)c.Content).IsDynamic )
                {
                    var dynamicContent = (IDynamicStreamContent)c.Content;
                
                    s = ((IDynamicStreamContent)c.Content).GetContent();
                
                    // Add stream to current disposal context
                    if( DisposalContext.HasCurrent )
                        DisposalContext.Current.AddDisposal( dynamicContent );
                    else
                        Log.Warning("[NamespaceExtensions] opened dynamic stream without a [DisposalContext].");
                }
                else if( c.Content is IStreamContent )
                {
                    var sourceContent = (IStreamContent)c.Content;
                
                    IStreamRepository repository = null;

                    if( n is INamespaceWithRepository )
                        repository = (IStreamRepository)((INamespaceWithRepository)n).Repository;
                    else
                        Log.Warning("namespace [{0}] does not support [INamespaceWithRepository].", n );

                    // Stored stream content can only be resolved through the namespace's
                    // repository, so its absence is an error, not a null result.
                    if( repository == null )
                        throw new Exception("[OpenStream] no repository available for content stream.");

                    var parser = new ContentSourceParser( repository );

                    s = parser.Parse( sourceContent );
                }
            }

            return s;
        }

            // === URI convention ===

        public static string GetURI( this INamespaceIO argument )
        {
            if( argument is INamespaceWithURI )
            {
                var uri = ((INamespaceWithURI)argument).URI;

                // A namespace that declares a URI must supply a non-blank one.
                if( string.IsNullOrWhiteSpace(uri) )
                    throw new ArgumentException("E3422-01: namespace I/O [" + argument + "] was missing an URI." );

                return uri;
            }
            else
            {
                    // default to label

                return "quasadex:namespace:unidentified:" + argument.GetID();
            }
        }

        public static IStreamRepository GetRepository( this INamespaceIO n )
        {
            if( n is INamespaceWithRepository )
            {
                return (IStreamRepository)((INamespaceWithRepository)n).Repository;
            }

            return null;
        }

    }

    #endregion

    #region - File System Operations -

    public static class FileSystemOperations 
    {
        public static void CreateDirectory( this INamespaceIO io, string pathspec )
        {
            // An existing directory makes this a no-op, an entry of delete kind is recreated, and
            // any other existing kind throws.
            var c = io.GetStats( pathspec );

            var findremove = false;

            if( c != null )
            {
                switch( c.Kind )
                {
                case Template.delete:
                    findremove = false;
                    break;
                
                case Template.directory:
                    findremove = true;
                    break;

                default:
                    throw new ApplicationException( "E4275-01: object " + pathspec.Quote() + " of kind " + c.Kind + " already exists." );
                }
            }

            if( findremove == false )
            {
                var cset = ChangeSetFactory.CreateChangeSet()
                                .WithElement( ChangeSetFactory.Directory( pathspec ) );

                cset = io.Write( cset );
            }
        }

        public static IEnumerable<string> GetFiles( this INamespaceIO io, string pathspec )
        {
            // Returns the names of every top-level element under the path, whatever their kind,
            // not only files.
            var cset = io.Read( new ReadOptions() { Path = Common.PathBuilder.Parse(pathspec).ToArray(), MaximumDepth = 1 } );

            return cset.Elements.Select( e => e.Name ).ToArray();
        }
    } 

    #endregion

}
