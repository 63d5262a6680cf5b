using Brabevik;

namespace SharedDesktop.Brand
{
    public class Config : Loadable<Config>
    {
        public string BrandName { get; set; }
    }
}
