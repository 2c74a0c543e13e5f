/*
 * Provides a static Init entry point whose body does nothing with its argument.
 */
namespace RalvoTo.Xwc.Integration
{
    public class XwcLoader
    {
        public static void Init(System.Type anyTypeFromAssembly)
        {
        }
    }
}
