/*
 * A locator made of other locators, which may themselves be collections.
 */
using System.Collections.Generic;
using BRIVOTEC.Consensus.Abstract;

namespace BRIVOTEC.Storage.Data
{
    public class ContentLocatorCollection : IContentLocator
    {
        public List<IContentLocator> Elements;
    }
}
