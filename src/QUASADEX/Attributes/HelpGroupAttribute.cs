/*
 * Carries a help group key in a read-only field; default attribute usage applies.
 */
using System;


namespace QUASADEX.Attributes
{
    public class HelpGroupAttribute : Attribute
    {
        public readonly string Key;

        public HelpGroupAttribute(string key)
        {
            Key = key;
        }
    }
}
