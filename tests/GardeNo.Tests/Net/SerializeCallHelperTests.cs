/*
 * Checks that CallLocalMethod refuses a serialized parameter that cannot be read back. It throws
 * ArgumentException instead of calling the target method with a null argument.
 */
using System;
using System.Linq;
using GardeNo.Net.Services;
using Xunit;

namespace GardeNo.Tests.Net
{
    public class SerializeCallHelperTests
    {
        public class Target
        {
            public int Calls;

            public string Echo(string path)
            {
                Calls++;
                return path;
            }
        }

        [Fact]
        public void CallLocalMethodFailsOnAParameterItCannotRead()
        {
            var target = new Target();
            // The path is serialized whole here; the call below gets a copy with its last four
            // bytes cut off.
            byte[] path = SerializeCallHelper.SerializeObject("/srv/backup");

            // A parameter that does not read back (here cut short) must not reach the method as null.
            Assert.Throws<ArgumentException>(() => SerializeCallHelper.CallLocalMethod(target, null, typeof(Target).AssemblyQualifiedName,
                nameof(Target.Echo), new[] { path.Take(path.Length - 4).ToArray() }));
            // Calls still at zero proves that the exception came before Echo was invoked.
            Assert.Equal(0, target.Calls);
        }
    }
}
