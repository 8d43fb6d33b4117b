// Stand-in for the fleet management server that commands Dalvoza fleet agents. It is not the
// product's server: it keeps everything in memory and serves the routes the agent's clients use.
//
//   dotnet run --project stubs/FleetServer -- --urls https://127.0.0.1:5443
//
// Settings (command line or environment, e.g. --FleetServer:TenantId=...):
//   FleetServer:TenantId            the tenant enrolled devices join (default 11111111-1111-1111-1111-111111111111)
//   FleetServer:EnrollmentSecrets   enrolment secrets, comma-separated, each single-use (default dev-enrollment-secret)
//   FleetServer:HeartbeatSeconds    the heartbeat interval handed to agents (default 60)
//   FleetServer:PollSeconds         the poll interval handed to agents (default 10)
using Dalvoza.Stubs.FleetServer;

var app = FleetServerApp.Build(args);
app.Run();
