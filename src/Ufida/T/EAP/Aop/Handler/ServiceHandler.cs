namespace Ufida.T.EAP.Aop.Handler
{
    /// <summary>
    /// A client's connection to the server: where it comes from, and whether it was cut off.
    /// </summary>
    public class ServiceHandler
    {
        private string ipStr;
        private bool kicked;

        public ServiceHandler(string ipStr)
        {
            this.ipStr = ipStr;
        }

        public string IpStr
        {
            get { return ipStr; }
        }

        public bool Kicked
        {
            get { return kicked; }
            set { kicked = value; }
        }
    }
}
