/*
 * Marker attribute with no members; MIProcess.CommandLine carries it.
 */
using System;

namespace MIF.Data.Attributes
{
    public class MIColumnHiddenAttribute : Attribute 
    {
        
    }
}
