/*
 * Loads a custom web.config section into typed objects. The section has three required child
 * elements: database settings, a path prefix and logon settings. Each property is declared with a
 * ConfigurationProperty attribute whose name comes from the shared constants. Its getter reads the
 * parsed value back through the base class indexer under that same name and casts it. The element
 * classes also implement small read-only interfaces, so consuming code can use those interfaces
 * instead of the System.Configuration types.
 */
using System.Configuration;


namespace Quavador.Libraries.Utilities.CustomConfig
{
  /// <summary>
  /// Each name is used twice, once in an attribute and once in the matching indexer lookup.
  /// Changing a constant therefore changes the element or attribute name expected in the config
  /// file for both at once.
  /// </summary>
  public static class ConfigProperties
  {
    public const string CustomConfigSection = "CustomConfigSection";
    public const string DatabaseInfo = "DatabaseInfo";
    public const string PathPrefix = "PathPrefix";
    public const string LogonInfo = "LogonInfo";
    public const string UiSettings = "UiSettings";
    public const string QuavadorDb = "QuavadorDb";
    public const string QuavadorDbInfo = "QuavadorDbInfo";
    public const string QuavadorDbNameSpace = "QuavadorDbNameSpace";
    public const string AppDb = "AppDb";
    public const string AppDbInfo = "AppDbInfo";
    public const string AppDbNameSpace = "AppDbNameSpace";
    public const string ConnStringOptions = "ConnStringOptions";
    public const string SqlUId = "SqlUId";
    public const string SqlEncrPassword = "SqlEncrPassword";
    public const string SqlServer = "SqlServer";
    public const string CookieLifetime = "CookieLifetime";
    public const string Value = "Value";
  }


  /// <summary>
  /// Declares the same three properties as CustomConfigSection, but it is internal, so it is
  /// visible only inside this assembly.
  /// </summary>
  internal interface ICustomConfigSection
  {
    [ConfigurationProperty(ConfigProperties.DatabaseInfo, IsRequired = true)]
    DatabaseInfoElement DatabaseInfo { get; }
    [ConfigurationProperty(ConfigProperties.PathPrefix, IsRequired = true)]
    PathPrefixElement PathPrefix { get; }
    [ConfigurationProperty(ConfigProperties.LogonInfo, IsRequired = true)]
    LogonInfoElement LogonInfo { get; }
  }

  public interface IDatabaseConfig
  {
    string QuavadorDb { get; }
    string QuavadorDbInfo { get; }
    string QuavadorDbNameSpace { get; }
    string AppDb { get; }
    string AppDbInfo { get; }
    string AppDbNameSpace { get; }
    string ConnStringOptions { get; }
    string SqlUId { get; }
    string SqlEncrPassword { get; }
    string SqlServer { get; }
  }

  public interface ILogonConfig
  {
    int CookieLifeTime { get; }
  }

  public interface IPathPrefixConfig
  {
    string Value { get; }
  }

  /// <summary>
  /// The CustomConfigSection of a web.config.
  /// </summary>
  public class CustomConfigSection : ConfigurationSection, ICustomConfigSection
  {
    /// <summary>
    /// Because IsRequired is set, loading the section fails with a configuration error when this
    /// child element is absent. The cast works because the base class creates the element from the
    /// property's declared type.
    /// </summary>
    [ConfigurationProperty(ConfigProperties.DatabaseInfo, IsRequired = true)]
    public DatabaseInfoElement DatabaseInfo { get { return (DatabaseInfoElement)this[ConfigProperties.DatabaseInfo]; } }

    [ConfigurationProperty(ConfigProperties.PathPrefix, IsRequired = true)]
    public PathPrefixElement PathPrefix { get { return (PathPrefixElement)this[ConfigProperties.PathPrefix]; } }

    [ConfigurationProperty(ConfigProperties.LogonInfo, IsRequired = true)]
    public LogonInfoElement LogonInfo { get { return (LogonInfoElement)this[ConfigProperties.LogonInfo]; } }
  }

  /// <summary>
  /// All ten settings are XML attributes on the DatabaseInfo element. None is marked required, so a
  /// missing one does not stop the section from loading.
  /// </summary>
  public class DatabaseInfoElement : ConfigurationElement, IDatabaseConfig
  {
    [ConfigurationProperty(ConfigProperties.QuavadorDb)]
    public string QuavadorDb { get { return (string)this[ConfigProperties.QuavadorDb]; } }

    [ConfigurationProperty(ConfigProperties.QuavadorDbInfo)]
    public string QuavadorDbInfo { get { return (string)this[ConfigProperties.QuavadorDbInfo]; } }

    [ConfigurationProperty(ConfigProperties.QuavadorDbNameSpace)]
    public string QuavadorDbNameSpace { get { return (string)this[ConfigProperties.QuavadorDbNameSpace]; } }

    [ConfigurationProperty(ConfigProperties.AppDb)]
    public string AppDb { get { return (string)this[ConfigProperties.AppDb]; } }

    [ConfigurationProperty(ConfigProperties.AppDbInfo)]
    public string AppDbInfo { get { return (string)this[ConfigProperties.AppDbInfo]; } }

    [ConfigurationProperty(ConfigProperties.AppDbNameSpace)]
    public string AppDbNameSpace { get { return (string)this[ConfigProperties.AppDbNameSpace]; } }

    [ConfigurationProperty(ConfigProperties.ConnStringOptions)]
    public string ConnStringOptions { get { return (string)this[ConfigProperties.ConnStringOptions]; } }

    [ConfigurationProperty(ConfigProperties.SqlUId)]
    public string SqlUId { get { return (string)this[ConfigProperties.SqlUId]; } }

    /// <summary>
    /// Returns the password exactly as it is written in the config file; nothing in this class
    /// decrypts it.
    /// </summary>
    [ConfigurationProperty(ConfigProperties.SqlEncrPassword)]
    public string SqlEncrPassword { get { return (string)this[ConfigProperties.SqlEncrPassword]; } }

    [ConfigurationProperty(ConfigProperties.SqlServer)]
    public string SqlServer { get { return (string)this[ConfigProperties.SqlServer]; } }
  }

  /// <summary>
  /// Holds a single setting, read from an attribute named Value on the PathPrefix element.
  /// </summary>
  public class PathPrefixElement : ConfigurationElement, IPathPrefixConfig
  {
    [ConfigurationProperty(ConfigProperties.Value)]
    public string Value { get { return (string)this[ConfigProperties.Value]; } }
  }

  public class LogonInfoElement : ConfigurationElement, ILogonConfig
  {
    /// <summary>
    /// The XML attribute is spelled CookieLifetime with a lower-case t, while the property is
    /// CookieLifeTime. The text is converted to int when the section is parsed, so a non-numeric
    /// value fails at load time rather than at this cast.
    /// </summary>
    [ConfigurationProperty(ConfigProperties.CookieLifetime)]
    public int CookieLifeTime { get { return (int)this[ConfigProperties.CookieLifetime]; } }
  }
}
