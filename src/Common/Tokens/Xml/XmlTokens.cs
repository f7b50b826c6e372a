/*
 * XML node tokens, each taking its LocalName from a name token's Value. Only XmlElement accepts
 * attributes and the empty-element flag. The base versions throw InvalidOperationException for
 * every other node. An attribute stores its value token's Value as its own text.
 */
using System;
using System.Collections.Generic;

namespace Common.Tokens.Xml
{
    public abstract class XmlNode : Composite
    {
        public string LocalName { get; protected set; }
        public virtual bool HasAttributes => false;
        public virtual bool IsEmptyElement => false;

        /// <summary>
        /// Leaves LocalName null. XmlText uses this constructor because it has no name.
        /// </summary>
        protected XmlNode()
        {
        }

        protected XmlNode( Token name )
        {
            LocalName = name.Value;
        }

        internal virtual void AddAttribute( Token name, Token value )
        {
            throw new InvalidOperationException();
        }

        internal virtual void SetEmptyElement()
        {
            throw new InvalidOperationException();
        }
    }

    public sealed class XmlAttribute : XmlNode
    {
        public XmlAttribute( Token name, Token value )
            : base( name )
        {
            _text = value.Value;
        }
    }

    public sealed class XmlElement : XmlNode
    {
        List<XmlAttribute> _attributes;
        private bool _isempty;

        /// <summary>
        /// True once the first attribute is added, since the list is only created then.
        /// </summary>
        public override bool HasAttributes => _attributes != null;
        public override bool IsEmptyElement => _isempty;
        /// <summary>
        /// With no attributes, a fresh empty list is returned rather than null.
        /// </summary>
        public System.Collections.Generic.IEnumerable<XmlAttribute> Attributes => _attributes == null ? new List<XmlAttribute>() : _attributes;

        public XmlElement( Token name )
            : base( name )
        {
        }

        internal override void AddAttribute( Token name, Token value )
        {
            _attributes = _attributes ?? new List<XmlAttribute>();
            _attributes.Add( new XmlAttribute( name, value ) );
        }

        internal override void SetEmptyElement() => _isempty = true;
    }

    public sealed class XmlEndElement : XmlNode
    {
        public XmlEndElement( Token name ) : base( name )
        {
        }
    }

    public sealed class XmlNotation : XmlNode
    {
        public XmlNotation( Token name ) : base( name )
        {
        }
    }

    public sealed class XmlText : XmlNode
    {
        public XmlText( IEnumerable<Token> tokens )
        {
            // Text and location come from the content tokens.
            SetElements( tokens );
        }
    }

    public sealed class EntityReference : Composite
    {
        public EntityReference( IEnumerable<Token> tokens )
            : base( tokens )
        {
        }
    }
}
