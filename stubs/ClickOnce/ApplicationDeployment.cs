// Stand-in for ClickOnce's ApplicationDeployment, the host that starts the installer from a web link.
// The link the user followed comes from the environment variable CLICKONCE_ACTIVATION_URI:
// when it is set the program counts as network deployed.
namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static bool IsNetworkDeployed
        {
            get { return !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("CLICKONCE_ACTIVATION_URI")); }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            // Never throws, unlike ClickOnce, which throws InvalidDeploymentException when not
            // network deployed.
            get { return new ApplicationDeployment(); }
        }

        public Uri ActivationUri
        {
            get { return new Uri(Environment.GetEnvironmentVariable("CLICKONCE_ACTIVATION_URI")); }
        }

        //the deployment manifest's address: the link without its query
        public Uri UpdateLocation
        {
            get { return new Uri(ActivationUri.GetLeftPart(UriPartial.Path)); }
        }
    }
}
