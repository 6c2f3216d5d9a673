// Stand-in for the cloud service the agent enrolls with (the real one cannot be had here).
// Start it with: dotnet run --project stubs/CloudService -- --urls http://127.0.0.1:PORT
// and point the agent at it with --api-url. It creates one organization at start and prints its
// code and an install token, so every enrollment path can be tried by hand.
using MelteNo.Stubs.CloudService;

var (app, state) = CloudServiceApp.Create(args);
var organization = state.CreateOrganization("Stand-in organization");
Console.WriteLine($"Organization code: {organization.Code}  Install token: {state.IssueInstallToken(organization)}");
await app.RunAsync();
