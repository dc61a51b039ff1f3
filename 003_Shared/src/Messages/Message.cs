using System.Collections.Generic;

namespace Cytebex.Shared.IoTService.Messages
{
    /// <summary>
    /// Plain carrier with a payload and optional key/value properties. It has no serialization
    /// attributes.
    /// </summary>
    public class Message
    {
        /// <summary>
        /// Id is used in a lot of different ways by a lot of different sdk/aws
        /// objects. it may help track messages end to end.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// Body is the byte array payload (also called contents)
        /// </summary>
        public byte[] Body { get; set; }
        /// <summary>
        /// Properties is a dictionary for a key/value pairs that are
        /// can be useful for routing or any number of other scenarios.
        /// </summary>
        public IDictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Id is not set here and stays null until assigned.
        /// </summary>
        public Message(byte[] body, IDictionary<string, string> properties = null)
        {
            // The array and dictionary are stored as references, so later changes by the caller
            // show through.
            Body = body;
            Properties = properties;
        }
    }
}
