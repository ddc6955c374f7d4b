/*
 * Holds the call data of a handler request: phone numbers, extension, numeric user id, call list,
 * line and call ids, and the linked CRM entity.
 */
namespace Brimero.Models
{
    public class HandlerModelData
    {
        public string PHONE_NUMBER { get; set; }
        public string PHONE_NUMBER_INTERNATIONAL { get; set; }
        public string EXTENSION { get; set; }
        public ulong USER_ID { get; set; }
        public string CALL_LIST_ID { get; set; }
        public string LINE_NUMBER { get; set; }
        public string CALL_ID { get; set; }
        public string CRM_ENTITY_TYPE { get; set; }
        public string CRM_ENTITY_ID { get; set; }
    }
}
