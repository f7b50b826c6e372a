namespace Communication.Server.HTTP.Implementation
{
}
