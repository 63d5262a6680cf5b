using Brabevik;

namespace SSCore.User
{
    public class Details : Loadable<Details>
    {
        public string EmailAddress { get; set; }
        public string Name { get; set; }
    }
}
