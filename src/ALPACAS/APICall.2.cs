using System;
using System.Collections.Generic;

namespace GURU.Core.ALPACAS
{
    public class APICall
    {
        public bool Complete = false;
        public DateTime Initiated = DateTime.MinValue;
        public DateTime LastAttempt = DateTime.MinValue;
        public DateTime CompletionTime = DateTime.MinValue;
        public int Attempts = 0;
        public string Function = "????";
        public Dictionary<string, string> APIParams = null;

        public APICall(string Function, Dictionary<string, string> APIParams)
        {
            this.Function = Function;
            this.APIParams = APIParams;
            this.Initiated = DateTime.UtcNow;
        }

    }
}
