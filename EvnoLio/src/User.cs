/*
 * Holds a signed-in user's token, ids, email, plan features and superuser flag. Each SSOConnect
 * draws a fresh 128-character verifier and a new GUID state for one login attempt.
 */
using System;
using System.Collections.Generic;

namespace EvnoLio
{
    public class User
    {
        public string AccessToken;
        public string Id;
        public string Email;
        public string CognitoUsername;
        public List<string> PlanFeatures;
        public bool IsSuperUser;
    }

    public class SSOConnect
    {
        public string CodeVerifier { get; set;}
        public string State { get; set; }

        public SSOConnect()
        {
            CodeVerifier = RandomStringGenerator.Generate(128);
            State = Guid.NewGuid().ToString();
        }
    }
}
