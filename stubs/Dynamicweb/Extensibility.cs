// Stand-in for the host platform: the add-in attributes, the parameter editors and the notifications.
using System;
using System.Collections;

namespace Dynamicweb.Extensibility.AddIns
{
    public class AddInNameAttribute : Attribute
    {
        /// <summary>
        /// This stub discards the name, while Dynamicweb's attribute keeps it as a property.
        /// </summary>
        public AddInNameAttribute(string name)
        {
        }
    }

    public class AddInLabelAttribute : Attribute
    {
        public AddInLabelAttribute(string label)
        {
        }
    }

    public class AddInDescriptionAttribute : Attribute
    {
        public AddInDescriptionAttribute(string description)
        {
        }
    }

    public class AddInIgnoreAttribute : Attribute
    {
        public AddInIgnoreAttribute(bool ignore)
        {
        }
    }

    public class AddInParameterAttribute : Attribute
    {
        public AddInParameterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class AddInParameterEditorAttribute : Attribute
    {
        public AddInParameterEditorAttribute(Type editorType, string parameters)
        {
            EditorType = editorType;
        }

        public Type EditorType { get; }
    }
}

namespace Dynamicweb.Extensibility.Editors
{
    public class TextParameterEditor
    {
    }

    public class DropDownParameterEditor
    {
    }

    public interface IDropDownOptions
    {
        Hashtable GetOptions(string name);
    }
}

namespace Dynamicweb.Extensibility.Notifications
{
    public class NotificationArgs
    {
    }

    public static class NotificationManager
    {
        public static event Action<string, NotificationArgs> Notified;

        public static void Notify(string name, NotificationArgs args)
        {
            if (Notified != null)
            {
                Notified(name, args);
            }
        }
    }
}
