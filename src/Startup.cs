/*
 * OWIN startup class; Configuration calls ConfigureAuth, which adds nothing to the pipeline.
 */
using Microsoft.Owin;
using Owin;

[assembly: OwinStartupAttribute(typeof(IframeMidetec.Startup))]
namespace IframeMidetec
{
    public class Startup
    {
        public void ConfigureAuth(IAppBuilder app)
        {
        }

        public void Configuration(IAppBuilder app)
        {
            ConfigureAuth(app);
        }
    }
}
