/*
 * Bundles the options for opening a connection: a timeout, a reconnect timeout, a bond category,
 * an external application role and a platform id. The constructor fixes these values and getters
 * read them, except for the role and platform id fields, which are public and can be changed
 * afterwards. The copy constructor lets a derived setup duplicate another one field by field.
 */
using System;

namespace DordaTec
{
    public class ConnectionSetup
    {
        public static int CONNECTION_TIMEOUT_PERIOD = 10000; // 10 secs
        public static int NO_TIMEOUT = 268435455; // (int.MaxVale/8) miliseconds , this is slighly more than ~ 74 Hrs

        /// <summary>
        /// Timeout and reconnect timeout are stored as given; zero or negative values are not
        /// rejected here.
        /// </summary>
        internal int m_timeout;
        internal int m_reconnectTimeout;
        internal BondCategoryType m_bondCategoryType;
        public ExternalApplicationRoleType m_externalAppRoleType;
        public int m_platformId;

        public int Timeout
        {
            get { return m_timeout; }
        }

        public int ReconnectTimeout
        {
            get { return m_reconnectTimeout; }
        }

        public BondCategoryType BondCategoryType
        {
            get { return m_bondCategoryType; }
        }

        public ExternalApplicationRoleType ExternalAppRoleType
        {
            get { return m_externalAppRoleType; }
        }

        public int PlatformId
        {
            get { return m_platformId; }
        }

        public ConnectionSetup(int timeout, int reconnectTimeout, BondCategoryType bondCategoryType, ExternalApplicationRoleType externalAppRoleType, int platformId)
        {
            this.m_timeout = timeout;
            this.m_reconnectTimeout = reconnectTimeout;
            this.m_bondCategoryType = bondCategoryType;
            this.m_externalAppRoleType = externalAppRoleType;
            this.m_platformId = platformId;
        }

        /// <summary>
        /// Reads through the source's properties, so passing a null setup throws
        /// NullReferenceException before any field is set.
        /// </summary>
        public ConnectionSetup(ConnectionSetup setup)
        {
            this.m_timeout = setup.Timeout;
            this.m_reconnectTimeout = setup.ReconnectTimeout;
            this.m_bondCategoryType = setup.BondCategoryType;
            this.m_externalAppRoleType = setup.ExternalAppRoleType;
            this.m_platformId = setup.PlatformId;
        }

        /// <summary>
        /// Lists all five values; the enum fields print their member names.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[ConnectionSetup] " +
                "timeout(" + this.Timeout.ToString() + ") " +
                "reconnectTimeout(" + this.ReconnectTimeout.ToString() + ") " +
                "bondCategoryType(" + this.BondCategoryType.ToString() + ") " +
                "externalAppRoleType(" + this.ExternalAppRoleType.ToString() + ") " +
                "platformId: (" + this.PlatformId.ToString() + ")");
        }

    }
}
