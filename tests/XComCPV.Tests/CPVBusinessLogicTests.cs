/*
 * Checks that CPVBusinessLogic, once initialised for an address and port, exposes five session
 * clients that each answer a ping through the fixture's own server. It also checks that the same
 * clients fail with SocketException when they are initialised for a port where no server was
 * started.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;
using Xunit;

namespace XComCPV.Tests
{
    public class CPVBusinessLogicTests
    {
        /// <summary>
        /// Lists the five clients in a fixed order, so both halves of the test ping the same set.
        /// </summary>
        private static List<IGrpcSessionClient> Clients(CPVBusinessLogic cpv)
        {
            return new List<IGrpcSessionClient>
            {
                cpv.CPVServerBusinessLogic,
                cpv.UserManagementBusinessLogic,
                cpv.SiteConfigurationBusinessLogic,
                cpv.InspectionSystemBusinessLogic,
                cpv.RecipeVersionControlBusinessLogic
            };
        }

        [Fact]
        public async Task Init_JoinsFiveClientsThatReachTheServer_OnlyWhereItRuns()
        {
            using (CpvFixture fixture = new CpvFixture())
            {
                foreach (IGrpcSessionClient client in Clients(fixture.Cpv))
                {
                    IGenericResponse<string> response = await client.PingServiceAsync("test", 5000);
                    Assert.Equal(MessageLevel.Success, response.HighestMessageLevel);
                    // The reply value ends with ": " and the sent text, so the text comes back in
                    // the answer.
                    Assert.EndsWith(": test", response.Value);
                }
            }

            using (CPVBusinessLogic cpv = CpvFixture.Connect(CpvFixture.Address, CpvFixture.FreePort))
            {
                foreach (IGrpcSessionClient client in Clients(cpv))
                {
                    // FreePort gives a port that no fixture started a server on, so every ping
                    // throws instead of returning an error response.
                    await Assert.ThrowsAsync<SocketException>(() => client.PingServiceAsync("test", 5000));
                }
            }
        }
    }
}
