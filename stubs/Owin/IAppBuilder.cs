// Stand-in for the Owin package, which is not served here: only the interface that Startup names.
// Nothing in this site loads OWIN, so the interface carries no members.
namespace Owin
{
    public interface IAppBuilder
    {
    }
}
