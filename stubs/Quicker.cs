namespace Quicker.Public { public sealed class NativeContext { } }
namespace Quicker.Domain { internal static class Placeholder { } }
namespace Quicker.View.Controls { internal static class Placeholder { } }
namespace Quicker.Host { static class Program { static void Main() { } } }
