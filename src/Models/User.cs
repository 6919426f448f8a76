/*
 * Holds a user's qualified name, a provider Guid and a SID kept as a string.
 */
using System;

namespace SerenityCredentialProvider.NET.Models
{
    public class User
    {
        public string QualifiedUserName { get; set; }
        public Guid ProviderId { get; set; }
        public string Sid { get; set; }

        public User()
        {

        }
    }
}
