using Microsoft.Extensions.Configuration;

namespace CyvaRa
{
  /// <summary>
  /// Utility for reading config settings.
  /// </summary>
  public static class ConfigUtility
  {
    /// <summary>
    /// Creates a Settings instance and binds this instance to the specified configuration information.
    /// The sub section of the root config with the same name as the objects type will be bound to it.
    /// If no matching sub section is found, no binding is performed.
    /// </summary>
    /// <param name="rootConfig">Root config</param>
    /// <returns></returns>
    public static T CreateSettings<T>(IConfiguration rootConfig) where T : class, new()
    {
      // The section name comes from the runtime type name, so a settings class renamed without
      // renaming its config section silently keeps its defaults.
      var ret = new T();
      // Binding only overwrites keys present in the section; properties absent from config keep
      // the values set by the parameterless constructor.
      rootConfig.GetSection(ret.GetType().Name).Bind(ret);
      return ret;
    }
  }
}
