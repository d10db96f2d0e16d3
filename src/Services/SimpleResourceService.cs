/*
 * Loads the shared UI resources when constructed, always using the light theme.
 */
using Plugin.Sdk.Wpf.Services;

namespace Plugin.App.Services
{
    public class SimpleResourceService : ResourceService
    {
        public SimpleResourceService()
        {
            Load();
        }

        protected override bool IsDarkTheme => false;
    }
}
