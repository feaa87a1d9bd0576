/*
 * Checks that the support dialog's private static message parser keeps braces and escaped quotes
 * inside message text, calling it through reflection.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Yerel3D.Tests
{
    public class SupportDialogTests
    {
        /// <summary>
        /// Reading TestHome.Root first runs its static setup, redirecting the data folders and
        /// emitting the empty WPF types the dialog class needs to load.
        /// </summary>
        public SupportDialogTests() { _ = TestHome.Root; }

        [Fact]
        public void MessagesWithBracesStayInTheConversation()
        {
            var parse = typeof(IxbetraSupportDialog).GetMethod("ParseSupportMessages", BindingFlags.NonPublic | BindingFlags.Static);
            var items = ((IEnumerable)parse.Invoke(null, new object[] { "{\"ok\":true,\"messages\":[{\"sender_role\":\"user\",\"message\":\"Kod {A1} \\\"çalışmıyor\\\"\"},{\"sender_role\":\"admin\",\"message\":\"Tamam\"}]}" })).Cast<object>().ToList();
            // Each parsed item is read through its public Message field.
            Assert.Equal(new[] { "Kod {A1} \"çalışmıyor\"", "Tamam" }, items.Select(i => (string)i.GetType().GetField("Message").GetValue(i)));
        }
    }
}
