namespace Quavador.Libraries
{
    /// <summary>
    /// Type under which XmlEnumConvertor caches the EnumConverter of each enum type.
    /// </summary>
    interface IEnumConverter
    {
    }
}
