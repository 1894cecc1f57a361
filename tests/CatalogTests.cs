using System.IO;
using Bribetro.LostArkManager.Phase2c;
using Bribetro.LostArkManager.Phase2d;
using Xunit;

namespace Bribetro.LostArkManager.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void LoadAcceptsTheShippedResourcesAndPinsTheCatalog()
        {
            Phase2dResourceBundle bundle = Phase2dResources.Load();
            CatalogV3Loader.RequirePinnedForProduction(bundle.FontCatalog);
        }
    }
}
