/*
 * Groups an account, a name, a token and its expiration time.
 */
using System;

namespace CyvaRa.Azure
{
    public class SasInfo
    {
        public string Account;
        public string Name;
        public string Token;
        public DateTime Expiration;
    }
}
