// Stand-in for the metering service: prints the tool whose use it would record.
using System;
using System.Threading.Tasks;

namespace ApiV3DataAdaptor.Metering
{
    public static class ToolMetering
    {
        public static Task SendMeteringTailAsync(string toolName)
        {
            Console.WriteLine("Metering: " + toolName);
            return Task.FromResult(0);
        }
    }
}
