// Stand-in for the CPV framework's site configuration service: its contract and its client, which
// XComCPV only pings.
using System.Threading.Tasks;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.SiteConfiguration.Interf;

namespace Obletra.CPV.Service.SiteConfiguration.Interf
{
    public interface ISiteConfigurationService
    {
        Task<IGenericResponse<string>> PingServiceAsync(string feedback, int timeout);
    }
}

namespace Obletra.CPV.Service.SiteConfiguration.Grpc.Client
{
    public class SiteConfigurationGrpcClient : GrpcServiceClient, ISiteConfigurationService
    {
        public SiteConfigurationGrpcClient() : base("Site Configuration")
        {
        }
    }

    public class SiteConfigurationGrpcSessionClient : GrpcSessionClient<SiteConfigurationGrpcClient>
    {
        public SiteConfigurationGrpcSessionClient(IGrpcSessionClientManager manager) : base(manager)
        {
        }
    }
}
