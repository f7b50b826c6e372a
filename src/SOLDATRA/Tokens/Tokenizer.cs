  /*
   * Turns SQL text into a queue of Token objects, then hands them out one at a time through a
   * lookahead cursor. A static constructor uses reflection over the Token assembly twice: it maps
   * each named group of the split regex to the token class of the same name, and it builds an
   * anchored keyword regex from the concrete Keyword and DataTypeName classes. The first Read runs
   * ParseText over the whole text. ParseText skips whitespace and comments, tracks line and
   * column, reclassifies identifiers that match a keyword class, and creates each token through
   * its parameterless constructor. Read, Match and PutBack then work on that queue.
   */
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Reflection;
  using System.Text.RegularExpressions;

  using Common;
  using SOLDATRA.Exceptions;
  using SOLDATRA.Parser;

  namespace SOLDATRA.Tokens
  {
      /// <summary>
      /// Each of these classes acts as a keyword because of its type alone: the static constructor
      /// adds its class name to the keyword regex, and an identifier that equals the name, ignoring
      /// case, becomes an instance of the class.
      /// </summary>
      internal class GROUP : Keyword { }
      internal class BY : Keyword { }
      internal class TRANSACTION : Keyword { }
      internal class OPTION : Keyword { }
      internal class COMMIT : Keyword { }
      internal class COLUMN : Keyword { }
      internal class ROLLBACK : Keyword { }
      internal class DATABASE : Keyword { }
      internal class DBCC : Keyword { }
      internal class CASE : Keyword { }
      internal class WHEN : Keyword { }
      internal class THEN : Keyword { }
      internal class FOREIGN : Keyword { }
      internal class REFERENCES : Keyword { }
      internal class TOP : Keyword { }
      internal class DUMP : Keyword { }
      internal class INDEX : Keyword { }
      internal class ALTER : Keyword { }
      internal class LOCK : Keyword { }
      internal class WITH : Keyword { }
      internal class LEFT : Keyword { }
      internal class RIGHT : Keyword { }
      internal class DROP : Keyword { }
      internal class LIKE : Keyword { }
      internal class BETWEEN : Keyword { }
      internal class GOTO : Keyword { }
      internal class VMSD0 : Keyword { }
      internal class VMLS1 : Keyword { }
      internal class EXCLUSIVE : Keyword { }
      internal class SHARED : Keyword { }

      /// <summary>
      /// Adds aggregate information to a keyword. IsAggregate marks aggregate use, and
      /// AggregateType names the implementing class where one is set.
      /// </summary>
      internal class BuiltInFunction : Keyword, SOLDATRA.Interfaces.IBuiltInFunctionName
      {
          public bool IsAggregate { get; protected set; }
          public Type AggregateType { get; protected set; }
      }
      internal class COUNT : BuiltInFunction, SOLDATRA.Interfaces.IAggregateFunctionName
      {
          public COUNT()
          {
              this.IsAggregate = true;
          }
      }
      internal class SUM : BuiltInFunction, SOLDATRA.Interfaces.IAggregateFunctionName
      {
          public SUM()
          {
              this.IsAggregate = true;
              this.AggregateType = typeof(SOLDATRA.Language.Queries.Aggregates.SumFunction);
          }
      }
      internal class MAX : BuiltInFunction, SOLDATRA.Interfaces.IAggregateFunctionName
      {
          public MAX()
          {
              this.IsAggregate = true;
              this.AggregateType = typeof(SOLDATRA.Language.Queries.Aggregates.MaxFunction);
          }
      }
      internal class MIN : BuiltInFunction, SOLDATRA.Interfaces.IAggregateFunctionName
      {
          public MIN()
          {
              this.IsAggregate = true;
              this.AggregateType = typeof(SOLDATRA.Language.Queries.Aggregates.MinFunction);
          }

      }
      internal class EXISTS : BuiltInFunction
      {
          public EXISTS()
          {
              this.IsAggregate = true;
          }
      }
      internal class RAISERROR : BuiltInFunction { }


      /// <summary>
      /// Data type names are collected into the keyword regex the same way as Keyword subclasses.
      /// </summary>
      internal abstract class DataTypeName : Token
      {
      }
      internal class INT : DataTypeName { }
      internal abstract class VariableLengthDataTypeName : DataTypeName
      {
      }
      internal class VARCHAR : VariableLengthDataTypeName { }
      internal class NVARCHAR : VariableLengthDataTypeName { }
      internal class BINARY : VariableLengthDataTypeName { }
      internal class VARBINARY : VariableLengthDataTypeName { }
      internal class IMAGE : DataTypeName { }
      internal class TEXT : DataTypeName { }
      internal class FLOAT : DataTypeName { }
      /// <summary>
      /// These classes carry the same names as regex groups, which is how the static constructor
      /// links the HashSymbol and Colon groups to them.
      /// </summary>
      internal class HashSymbol : Token { }
      internal class Colon : Token { }
#pragma warning restore 1591
  }

  namespace SOLDATRA.Tokens
  {
      /*
       * Tokenizer. Takes an input SQL text from whatever source it comes from, and
       *            parses it, resulting in array of tokens.
       *
       *            tokens are matched to the regex below.
       */
      internal class Tokenizer
      {
          private static string _splitpattern = @"(?<BuiltInVariable>@@[a-z][a-z\d_]*)|(?<VariableOrParameter>@[a-z][a-z\d_]*)|(?<QuotedString>\'(?<qs>[^\']*(\'\'[^\']*)*)\')|(?<QuotedIdentifier>\[(?<qi>[^\]]*)\])|(?<Identifier>[a-z][a-z0-9_]*)|(?<BinaryValue>0x[0-9A-Fa-f]+)|(?<Number>[0-9]+)|(?<CommentBegin>\/\*(?:(?!\*\/)[\s\S])*)|(?<CommentEnd>\*\/)|(?<CommentSingle>\-\-.*)|(?<Inequality>\<\>)|(?<Divide>\/)|(?<BracketOpen>\()|(?<BracketClose>\))|(?<Multiply>\*)|(?<Plus>\+)|(?<Minus>\-)|(?<Modulo>\%)|(?<Dot>\.)|(?<Equality>=)|(?<LessEqual>\<\=)|(?<Less>\<)|(?<GreaterEqual>\>\=)|(?<Greater>\>)|(?<BitwiseOR>\|)|(?<BitwiseAND>\&)|(?<BitwiseNOT>\~)|(?<EndOfStatement>\;)|(?<Comma>,)|(?<Colon>:)|(?<HashSymbol>#)|(?<LineBreak>\n|\r\n)|(?<Space>\s+)|(?<Unexpected>.)";
          private static RegexOptions _rxoptions = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

          private string _text;
          /// <summary>
          /// The current lookahead token. It starts as a StartOfFile sentinel and ends as
          /// EndOfFile.
          /// </summary>
          private Token _next;

          /// <summary>
          /// Token classes whose names equal named groups of the split regex. ParseText takes the
          /// first class in this list whose group succeeded.
          /// </summary>
          private static List<Type> _tokentypes = new List<Type>();
          private static List<Type> _keywordtypes = new List<Type>();
          private static Regex _rxsplit;
          private static Regex _rxkeywords;

          static Tokenizer()
          {
              _rxsplit = new Regex(_splitpattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
              _rxkeywords = null;

              Assembly a = typeof(Token).Assembly;

              foreach (string groupname in _rxsplit.GetGroupNames())
              {
                  // Names with no class of exactly that name in the Token namespace are skipped,
                  // for example the numbered group "0".
                  Type type = a.GetType(typeof(Token).Namespace + "." + groupname);
                  if (null != type)
                  {
                      _tokentypes.Add(type);
                  }
              }

              string keywordpattern = string.Empty;
              foreach (Type t in a.GetTypes())
              {
                  if (t.IsAbstract)
                      continue;

                  if (!t.IsDerivedFrom(typeof(Token)))
                      continue;

                  string n = t.Name;

                  bool isKeyword = t.IsDerivedFrom(typeof(Keyword));
                  bool isDataType = t.IsDerivedFrom(typeof(DataTypeName));

                  if (!isKeyword && !isDataType)
                      continue;

                  if (0 < keywordpattern.Length)
                      keywordpattern += "|";

                  // Each class becomes a named group whose pattern is the class name itself, for
                  // example (?<GROUP>GROUP).
                  keywordpattern += "(?<" + t.Name + ">" + t.Name + ")";
                  _keywordtypes.Add(t);
              }

              // The anchors force the whole identifier to equal a class name, so "GROUPS" stays an
              // identifier while "group" matches GROUP.
              _rxkeywords = new Regex("^(" + keywordpattern + ")$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
          }

          public string Text { get { return _text; } }
          public bool Verbose { get; set; }
          public Token Current { get { return _next; } }

          public string FileName { get; set; }

          /// <summary>
          /// Prefers the location of the current token and falls back to the running line, column
          /// and character counters.
          /// </summary>
          public SourceLocation SourceLocation
          {
              get
              {
                  if (null != _next && null != _next.Location)
                      return _next.Location;

                  return this.GetLocation();
              }
          }

          List<Token> _tokens = new List<Token>();  // tokens to be read.

          /// <summary>
          /// Only stores the text. No tokenizing happens until the first Read.
          /// </summary>
          public Tokenizer(string text, string filename = null)
          {
              _text = text;
              _next = new StartOfFile();

              this.FileName = filename ?? "(unnamed-source-file)";
          }

          /// <summary>
          /// Returns the current token and advances. The first call tokenizes everything and
          /// returns the StartOfFile sentinel. For two-token input, successive calls return
          /// StartOfFile, the first token, the second token, and then a fresh EndOfFile on every
          /// later call.
          /// </summary>
          public Token Read()
          {
              if (_next is StartOfFile)
              {
                  ParseText();
              }

              Token t = _next;
              if (_tokens.Any())
              {
                  _next = _tokens[0];
                  _tokens.RemoveAt(0);
              }
              else
              {
                  _next = new EndOfFile();
                  _next.Location = GetLocation();
              }
              return t;
          }
          /// <summary>
          /// Consumes the current token only when its type derives from tokentype, and reports
          /// whether it did.
          /// </summary>
          public bool Read(Type tokentype)
          {
              if (this.Current.GetType().IsDerivedFrom(tokentype))
              {
                  this.Read();
                  return true;
              }
              return false;
          }
          /// <summary>
          /// Tests the current token without consuming it. IsAssignableFrom also lets interface
          /// types match.
          /// </summary>
          public bool Match(Type tokentype)
          {
              return tokentype.IsAssignableFrom(this.Current.GetType());
          }

          /// <summary>
          /// Pushes the current token back to the front of the queue and makes the given token
          /// current. After PutBack(x) with current y, the next Read returns x and the following
          /// Read returns y.
          /// </summary>
          public void PutBack(Token token)
          {
              _tokens.Insert(0, _next);
              _next = token;
          }
          void AddToken(Token token)
          {
              _tokens.Add(token);
          }

          /// <summary>
          /// Line and column are 1-based and charpos is 0-based. All three advance across the
          /// single ParseText pass.
          /// </summary>
          int _linenumber = 1;
          int _columnnumber = 1;
          int _charpos = 0;

          void ParseText()
          {
              bool inblockcomment = false;

              foreach (Match m in _rxsplit.Matches(_text).OfType<Match>())
              {
                  // Manage source locations for error messages, etc [allows ParserException to indicate line/file/position/etc]
                  if (m.Groups["LineBreak"].Success)
                  {
                      _linenumber++;
                      _columnnumber = 1;
                  }
                  else if (m.Groups["Space"].Success ||
                           m.Groups["CommentSingle"].Success)
                  {
                      _columnnumber += m.Length;
                  }
                  else if (m.Groups["Unexpected"].Success)
                  {
                      if (!inblockcomment)
                      {
                          // The location is stored on the current token before throwing, so
                          // SourceLocation reports where the bad character was.
                          this._next.Location = new SourceLocation(FileName, m.Index, _linenumber, _columnnumber);
                          throw new ParserException("E2422-22: SQL unexpected token " + m.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ".", null);
                      }
                  }
                  else
                  {
                      _columnnumber += m.Length;
                      _charpos = m.Index;

                      bool accepted = false;

                      foreach (Type t in _tokentypes)
                      {
                          Type type = t; // assume based on regex expr

                          if (m.Groups[t.Name].Success)
                          {
                              if (!inblockcomment)
                              {
                                  if (t == typeof(CommentBegin))
                                  {
                                      inblockcomment = true;
                                      int nl = m.Value.LastIndexOf('\n');
                                      if (nl >= 0)
                                      {
                                          _linenumber += m.Value.Count(c => c == '\n');
                                          _columnnumber = m.Length - nl;
                                      }
                                  }
                                  else
                                  {
                                      if (t == typeof(Identifier))
                                      {
                                          // An identifier that equals a keyword class name becomes
                                          // that keyword type. Any other identifier stays an
                                          // Identifier.
                                          type = GetKeywordTokenType(m.Value) ?? t;
                                      }

                                      AddToken(CreateToken(type, m));
                                  }
                              }
                              else
                              {
                                  if (t == typeof(CommentEnd))
                                  {
                                      inblockcomment = false;
                                  }
                              }

                              accepted = true;
                              break;
                          }
                      }

                      // Reached when the regex matched a named group that has no token class of
                      // the same name.
                      if (!accepted)
                      {
                          throw new ParserException("E4403-09: unable to parse " + m.Value.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ", are you missing a token type?", null);
                      }

                      // Moves charpos past the match, so an EndOfFile created later reports the
                      // end position.
                      this._charpos = m.Index + m.Length;
                  }
              }
          }
          /// <summary>
          /// The anchored regex gives a quick yes or no. The linear scan then picks the class whose
          /// name equals the keyword, ignoring case.
          /// </summary>
          Type GetKeywordTokenType(string keyword)
          {
              if (_rxkeywords.IsMatch(keyword))
              {
                  foreach (Type t in _keywordtypes)
                  {
                      if (string.Compare(t.Name, keyword, true) == 0)
                      {
                          return t;
                      }
                  }
              }
              return null;
          }
          /// <summary>
          /// Every token class needs a public parameterless constructor, because the token is built
          /// through reflection before AssignMatch fills it from the match.
          /// </summary>
          Token CreateToken(Type type, Match match)
          {
              Token token;

              ConstructorInfo ci = type.GetConstructor(new Type[] { });

              token = (Token)ci.Invoke(new object[] { });

              token.AssignMatch(match);
              token.Location = GetLocation();

              return token;
          }
          SourceLocation GetLocation()
          {
              return new SourceLocation(FileName, _charpos, _linenumber, _columnnumber);
          }
      }
  }
