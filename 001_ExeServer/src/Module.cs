using ExeServer.Properties;

namespace ExeServer
{ }
