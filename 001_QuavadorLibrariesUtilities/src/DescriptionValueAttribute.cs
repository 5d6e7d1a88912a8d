/*
 * Attribute carrying an integer ID and a name, both set once by the constructor and exposed
 * read-only.
 */
using System;

namespace Quavador.Libraries.Utilities
{
    public class DescriptionValueAttribute : Attribute
    {
        private int _id;
        private string _name;

        public DescriptionValueAttribute(int id, string name)
        {
            _id = id;
            _name = name;
        }

        public int ID { get { return _id; } }
        public string Name { get { return _name; } }
    }
}
