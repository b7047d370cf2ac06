/*
 * Holds the common shape of a reply to a request; its DataContract attributes map the three
 * properties to the serialized names isError, message and result.
 */
using System.Runtime.Serialization;

namespace NexusAPIService
{
    /// <summary>
    /// Структура общего вида ответа от запроса
    /// </summary>
    [DataContract]
    public class ResponseMessageStruct
    {
        [DataMember(Name = "isError")]
        public bool IsError { get; set; }
        [DataMember(Name = "message")]
        public string Message { get; set; }
        [DataMember(Name = "result")]
        public string Result { get; set; }
    }
}
