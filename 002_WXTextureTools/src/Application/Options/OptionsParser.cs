/*
 * Builds an OptionsConfig from the raw console arguments.
 */
namespace WXTextureTools.Application.Options
{
    class OptionsParser
    {
        public static OptionsConfig ConsoleArgsParse(string[] args)
        {
            return new OptionsConfig(args);
        }
    }
}
