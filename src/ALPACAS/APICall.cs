/*
 * Holds one API request: its function name, parameter map, attempt count and completion flag. The
 * constructor stamps Initiated from the UTC clock, while LastAttempt and CompletionTime start at
 * DateTime.MinValue.
 */
using System;
using System.Collections.Generic;

namespace GURU.Core.ALPACAS
{
    public class APICall
    {
        public bool Complete;
        public int Attempts;
        public string Function = "????";
        public Dictionary<string, string> APIParams;
        public DateTime Initiated = DateTime.MinValue;
        public DateTime LastAttempt = DateTime.MinValue;
        public DateTime CompletionTime = DateTime.MinValue;

        public APICall(string Function, Dictionary<string, string> APIParams)
        {
            this.Function = Function;
            this.APIParams = APIParams;
            Initiated = DateTime.UtcNow;
        }
    }
}
