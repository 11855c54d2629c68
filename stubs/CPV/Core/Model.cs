// Stand-in for the CPV framework's core model (Obletra.CPV.Core.Model.*): inspector types,
// identifiers, and the messages and responses every service call returns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Obletra.CPV.Core.Model
{
    public enum InspectorTypes
    {
        CPV_CLIENT
    }
}

namespace Obletra.CPV.Core.Model.Base
{
    public enum InspectorType
    {
        RecipeManager,
        CPV_CLIENT
    }

    /// <summary>
    ///     Names an entity on the server; the server finds it by its GuidKey.
    /// </summary>
    public interface IIdentifier
    {
        Guid GuidKey { get; }
        string ContentType { get; }

        /// <summary>
        ///     Content type, inspector type, then the folders.
        /// </summary>
        IList<string> Path { get; }
        string Name { get; }
        IList<string> Branch { get; }
        int VersionNumber { get; }
        string Tag { get; }

        /// <summary>
        ///     Fills each property name in brackets, e.g. "[Name]@/[Branch]/[VersionNumber]".
        /// </summary>
        string ToString(string format);
    }

    public class Identifier : IIdentifier
    {
        public Guid GuidKey { get; set; }
        public string ContentType { get; set; }
        public IList<string> Path { get; set; } = new List<string>();
        public string Name { get; set; }
        public IList<string> Branch { get; set; } = new List<string>();
        public int VersionNumber { get; set; }
        public string Tag { get; set; }

        public string ToString(string format)
        {
            string text = format;
            foreach (PropertyInfo property in typeof(Identifier).GetProperties())
            {
                object value = property.GetValue(this);
                text = text.Replace("[" + property.Name + "]", value is IEnumerable<string> list ? string.Join("/", list) : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return text;
        }
    }
}

namespace Obletra.CPV.Core.Model.Service
{
    /// <summary>
    ///     In rising order.
    /// </summary>
    public enum MessageLevel
    {
        Success,
        OK = Success,
        FUNCTIONAL_INFO,
        SevereError,
        SYSTEM_ERROR
    }

    public enum MessageID
    {
        Ok,
        ItemNotFound,
        ServiceError,
        Exception,
        InvalidArgument,
        SessionInvalid,
        ItemLocked
    }

    public interface IMessage
    {
        MessageID ID { get; set; }
        MessageLevel Level { get; set; }
        string Text { get; set; }
        List<string> Arguments { get; set; }
        string Details { get; set; }
    }

    public class Message : IMessage
    {
        public static Message Success => new Message { ID = MessageID.Ok, Level = MessageLevel.Success, Text = "Success" };

        public MessageID ID { get; set; }
        public MessageLevel Level { get; set; }
        public string Text { get; set; }
        public List<string> Arguments { get; set; } = new List<string>();
        public string Details { get; set; }
    }

    public interface IGenericResponse<T>
    {
        T Value { get; set; }
        IList<IMessage> Messages { get; }
        MessageLevel HighestMessageLevel { get; }
        bool AnyNonSuccessMessageID { get; }
    }

    public class GenericResponse<T> : IGenericResponse<T>
    {
        public T Value { get; set; }
        public IList<IMessage> Messages { get; } = new List<IMessage>();
        public MessageLevel HighestMessageLevel => Messages.Count == 0 ? MessageLevel.Success : Messages.Max(m => m.Level);
        public bool AnyNonSuccessMessageID => Messages.Any(m => m.ID != MessageID.Ok);
    }
}

namespace Obletra.CPV.Core.Auxilary.Extensions
{
    public static class ListExtensions
    {
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                list.Add(item);
            }
        }
    }
}
