using UnityEngine;
using Xunit;
using Cllc = CreatureLevelControl.Utils;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class CreatureLevelServerTimeFixTests
    {
        public CreatureLevelServerTimeFixTests(Game game)
        {
        }

        // Teleport checks at the times given, on a client of the server given (none: no session); returns the requests
        // sent. The server answers each request with its time: 1000 s ahead of this client.
        static int Checks(ZNetPeer server, params float[] times)
        {
            ZNet instance = ZNet.instance;
            float time = Time.unscaledTime;
            int before = Cllc.requestsSent;
            if (server != null) new GameObject("net").AddComponent<ZNet>().m_serverPeer = server;
            else ZNet.instance = null;
            try
            {
                foreach (float t in times)
                {
                    Time.unscaledTime = t;
                    int sent = Cllc.requestsSent;
                    Cllc.RequestServerTime();
                    if (Cllc.requestsSent > sent) Cllc.OnServerTime(t + 1000.0);
                    // The mod's own clock keeps the server's time between answers.
                    Assert.Equal(t + 1000.0, Cllc.GetServerTime(), 3);
                }
                return Cllc.requestsSent - before;
            }
            finally
            {
                ZNet.instance = instance;
                Time.unscaledTime = time;
            }
        }

        [Fact]
        public void ClientAsksAtMostEveryTenSeconds() => Assert.Equal(2, Checks(new ZNetPeer(), 50f, 50.5f, 55f, 59.9f, 60f));

        [Fact]
        public void NewServerOrNoSessionIsAskedAtOnce()
        {
            Assert.Equal(1, Checks(new ZNetPeer(), 70f));
            Assert.Equal(1, Checks(new ZNetPeer(), 71f));
            Assert.Equal(2, Checks(null, 72f, 72.5f));
        }
    }
}
