using System.Runtime.Serialization;

namespace Flower.Directory.Service
{
    /// <summary>
    /// Fault codes travel by name in the XML, so renaming a member breaks clients built against the
    /// old contract; adding one needs both ends updated.
    /// </summary>
    [DataContract(Namespace = XmlNamespace.Value)]
    public enum DirectoryFaultCode
    {
        /// <summary>
        /// 参数无效
        /// </summary>
        [EnumMember]
        InvalidArgument,
        /// <summary>
        /// 不允许操作
        /// </summary>
        [EnumMember]
        AccessDenied,
        /// <summary>
        /// 标识格式不正确
        /// </summary>
        [EnumMember]
        InvalidIdFormat,
        /// <summary>
        /// 指定的对象不存在
        /// </summary>
        [EnumMember]
        EntryNotFound,
        /// <summary>
        /// 指定的对象已经存在
        /// </summary>
        [EnumMember]
        NameCollision,
        /// <summary>
        /// 脚本运行时错误
        /// </summary>
        [EnumMember]
        ScriptError,
        /// <summary>
        /// 服务器错误
        /// </summary>
        [EnumMember]
        ServerError
    }

    /// <summary>
    /// Detail object carried in a typed fault, letting callers branch on Code instead of parsing
    /// messages.
    /// </summary>
    [DataContract(Namespace = XmlNamespace.Value)]
    public class DirectoryFault
    {
        [DataMember]
        public DirectoryFaultCode Code
        {
            get;
            set;
        }
    }
}
