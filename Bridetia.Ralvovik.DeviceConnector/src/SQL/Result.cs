using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Bridetia.Ralvovik.DeviceConnector.SQL
{
    /// <summary>
    /// Result
    /// </summary> 
    public class Result
    {
        /// <summary>
        /// Is set to true, if the call has succeeded. This value is false,
        /// if an exception occured.
        /// </summary>
        [JsonInclude] 
        public bool Success { get; set; }

        /// <summary>
        /// Messages of the SQL server and of occured exceptions.
        /// </summary>
        [JsonInclude]
        public string[] Messages { get; set; }

        /// <summary>
        /// Create a new result object
        /// </summary>
        /// <param name="success">True, if the SQL command executed successfully</param> 
        public Result(bool success) : this(success, new string[] {})
        {
        }

        /// <summary>
        /// Create a new result object
        /// </summary>
        /// <param name="success">True, if the SQL command executed successfully</param>
        /// <param name="messages">Messages from SQL server</param> 
        public Result(bool success, IEnumerable<string> messages)
        {
            Success = success;
            // The messages are copied into an array, so messages added to the list later do not
            // change this result.
            Messages = messages.ToArray();
        }
    }
}
