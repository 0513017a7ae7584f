namespace Pelbeza.Storage
{
    using System;
    using System.Collections;
    using System.Diagnostics;

    /// <summary>
    /// Stores a attribute to an specified class indication table indexes
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple=true ), ConditionalAttribute("USINGSTORAGE")]
    public sealed class StorageIndexAttribute : Attribute
    {
        private bool unique;
        private string name;
        /// <summary>
        /// Holds one entry per column, in the order given.
        /// </summary>
        private ArrayList indexes=new ArrayList();

        /// <summary>
        /// Create a new StorageIndexAttribute
        /// </summary>
        public StorageIndexAttribute(bool unique, string name, string indexes)
        {
            this.unique = unique;
            this.name = "[" + name + "]";
            
            // "Id|Date" gives two entries. "A||B" gives three, with an empty middle one. Column
            // names are not bracketed, unlike the index name.
            foreach(string index in indexes.Split('|'))
            {
                this.indexes.Add(index);
            }
        }

        /// <summary>
        /// Gets the boolean value whether or not the index is an unique index
        /// </summary>
        public bool Unique
        {
            get { return unique; }
        }

        /// <summary>
        /// Gets the name of the index
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets an array of string representing the indexes in installed in the database table
        /// </summary>
        public ArrayList Indexes
        {
            get { return indexes; }
        }
    }
}
