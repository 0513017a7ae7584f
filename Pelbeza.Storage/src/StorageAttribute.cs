namespace Pelbeza.Storage
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Define a Attribute to an class for creating an storage table
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false), ConditionalAttribute("USINGSTORAGE")]
    public sealed class StorageAttribute : Attribute
    {
        private string name;
        
        /// <summary>
        /// Create a new StorageAttribute with an specific name that refers to the table name
        /// </summary>
        public StorageAttribute(string name)
        {
            // Square brackets make SQLite read the table name as a quoted identifier, which allows
            // spaces or reserved words.
            this.name = "[" + name + "]";
        }

        /// <summary>
        /// Gets the table name that is asociated with this attribute
        /// </summary>
        public string Name
        {
            get { return name; }
        }
    }
}
