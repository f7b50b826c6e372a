/*
 * Describes how a class, property or field is identified in serialization, in one of three forms
 * chosen by the constructor: a fixed syntax identifier, a numbered context tag with a realm, or a
 * GUID. The number constructors set ID to Context and the string constructor sets it to GUID, so
 * IsGuid and IsTopLevel derive from ID alone. Realm is "quasadex" except in the constructor that
 * takes an explicit realm.
 */
using System;
using Common;

namespace QUASADEX.Attributes
{
  [AttributeUsage(AttributeTargets.Class|AttributeTargets.Property|AttributeTargets.Field, AllowMultiple=true)]
  [GeneratorIgnore]
  public class SerializationSyntaxAttribute : Attribute, ISerializationIdentifierAttribute
  {
    public SyntaxIdentifier    ID { get; private set; }
    public long                Number { get; private set; }
    public Guid                Guid { get; private set; }
    public bool                IsGuid => ID==SyntaxIdentifier.GUID;
    public bool                IsTopLevel => ID!=SyntaxIdentifier.Context && ID!=SyntaxIdentifier.GUID;
    public string              Realm { get; }
    /// <summary>
    /// For Context entries Tag is the stored number, so [SerializationSyntax(1)] gives 1; for any
    /// other entry it is the integer value of ID itself. The cast through SyntaxIdentifier changes
    /// only the static type.
    /// </summary>
    public int                 Tag => (int)(ID==SyntaxIdentifier.Context ? (SyntaxIdentifier)Number : ID);

    public SerializationSyntaxAttribute(SyntaxIdentifier id)
      {
      ID=id;
      Realm="quasadex";
      }

    public SerializationSyntaxAttribute(long number)
      {
      Number=number;
      Realm="quasadex";
      ID=SyntaxIdentifier.Context;
      }

    public SerializationSyntaxAttribute(long number, string realm)
      {
      Number=number;
      // A null realm throws instead of falling back to the default.
      Realm=realm ?? throw new ArgumentNullException();
      ID=SyntaxIdentifier.Context;
      }

    /// <summary>
    /// The string must parse as a GUID, because new Guid throws on a malformed string; Number stays
    /// 0 in this form.
    /// </summary>
    public SerializationSyntaxAttribute(string s)
      {
      Guid=new Guid(s);
      Realm="quasadex";
      ID=SyntaxIdentifier.GUID;
      }

    public override string ToString() => $"SerializationSyntax({ID}, {Number}, {Realm})";
    }
}
