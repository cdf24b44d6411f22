/*
 * Three plugin categories, numbered 0 to 2, with Assistants as the default.
 */
namespace BrineZo.Core.Plugins;

public enum PluginCategory
{
    Assistants,
    Recipes,
    Programs,
}
