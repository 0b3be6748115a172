/*
 * Carries a ControlInterventionLevel with the message, so catchers such as Authenticate can tell
 * STOP and HOLD apart from other levels.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    public class AuthorizationControlException : Exception
    {

        public ControlInterventionLevel InterventionLevel { get; set; }


        public AuthorizationControlException(string message, ControlInterventionLevel interventionLevel) : base(message) {
            this.InterventionLevel = interventionLevel;
        }
    }
}
