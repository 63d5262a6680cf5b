using System;
using Brabevik;

namespace SSCore.User
{
    public class Account : Loadable<Account>
    {
        public string PlanName { get; set; }
        public DateTime PlanExpires { get; set; }
    }
}
