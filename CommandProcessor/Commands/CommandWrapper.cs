/*
 * Data contracts the JSON input is read into: an optional named command with string parameters, or
 * an optional test value.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CommandProcessor.Commands
{
    [DataContract]
    class ThirdPartyCommand
    {
        [DataMember]
        public String name { get; set; }
        [DataMember]
        public Dictionary<String, String> parameters { get; set; }
    }

    [DataContract]
    class CommandWrapper
    {
        /// <summary>
        /// Both members are optional, so JSON that has neither still deserializes, and Processor
        /// rejects that case.
        /// </summary>
        [DataMember(IsRequired = false)]
        public ThirdPartyCommand thirdpartyCommand { get; set; }
        [DataMember(IsRequired = false)]
        public Object testThing { get; set; }
    }
}
