/*
 * Pairs a string Type tag with an untyped payload object.
 */
using System;
using Newtonsoft.Json;

namespace VELRENIA.Common.InterprocessMessages
{
    public struct Message
    {
        public string Type;
        public object Object;
    }
}
