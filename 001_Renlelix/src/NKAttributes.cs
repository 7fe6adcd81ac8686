using System;

namespace Renlelix
{
    /// <summary>
    /// Names the channel (class name) that an NKObject subclass stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class NKClassNameAttribute : Attribute
    {
        public NKClassNameAttribute(string className)
        {
            ClassName = className;
        }

        public string ClassName { get; private set; }
    }

    /// <summary>
    /// Names the channel field that a property of an NKObject subclass reads and writes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NKFieldNameAttribute : Attribute
    {
        public NKFieldNameAttribute(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; private set; }
    }
}
