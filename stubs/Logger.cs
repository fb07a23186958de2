// Stand-in for the maker's Dalsalix.AppSuite.Logger library: writes each line to the console.
using System;
using System.Reflection;

namespace Dalsalix.AppSuite.Logger
{
    public interface IECAPLogger
    {
        void CreateInfoLog(Type type, MethodBase method, string message);
    }

    public class ConsoleLogger : IECAPLogger
    {
        public void CreateInfoLog(Type type, MethodBase method, string message)
        {
            Console.WriteLine($"INFO {type.Name}.{method?.Name}: {message}");
        }
    }
}
