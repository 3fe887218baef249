/*
 * Holds five integer connection timing values that the constructor sets once and ToString prints.
 * The fields stay public and writable, and nothing checks their ranges or the order between them.
 */
namespace DordaTec
{
    public class ConnectionParams
    {
        /// <summary>
        /// The parameter order differs from the field layout: the minimum and maximum come first
        /// and the actual connection interval is third, so callers must pass them in that order.
        /// </summary>
        public ConnectionParams(int minConnectionInterval, int maxConnectionInterval, int connectionInterval, int latency, int supervisionTimeout) 
        { 
            
            ConnectionInterval = connectionInterval;
            MinConnectionInterval = minConnectionInterval;
            MaxConnectionInterval = maxConnectionInterval;
            Latency = latency;
            SupervisionTimeout = supervisionTimeout;
        
        }

       
        public int ConnectionInterval;


        
        public int MinConnectionInterval;


      
        public int  MaxConnectionInterval;

       
        public int Latency;


  
        public int SupervisionTimeout;


        public override string ToString()
        {
            return string.Format("[ConnectionParams] " +
                "connectionInterval: " + this.ConnectionInterval.ToString() +
                " minConnectionInterval: " + this.MinConnectionInterval.ToString() +
                " maxConnectionInterval :  " + this.MaxConnectionInterval.ToString()+
                " latency: " +this.Latency.ToString() +
                " supervisionTimeout: " + this.SupervisionTimeout.ToString());
        }

    }
}
