/*
 * Exercises the shared extension methods directly: enum text, flags and values, argument guards,
 * URL escaping, port range, path characters, property-change observation and SecureString. Each
 * test asserts either a returned value or a thrown exception, and no state is shared between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using Sap.Plc.Common.Utilities.Extensions;
using Xunit;

namespace Sap.Plc.Common.Utilities.Tests
{
    public class ExtensionsTests
    {
        /// <summary>
        /// Flags lets Read | Write (3) be split by GetFlags. Write has no Value attribute, so
        /// ToValue gives an empty string for it.
        /// </summary>
        [Flags]
        private enum Access
        {
            [Value("none")]
            NoAccess = 0,
            [Value("r")]
            Read = 1,
            Write = 2,
        }

        [Fact]
        public void EnumsGiveTheirCaseFormsFlagsAndValues()
        {
            Assert.Equal("NOACCESS", Access.NoAccess.ToStringUpperCase());
            Assert.Equal("noaccess", Access.NoAccess.ToStringLowerCase());
            // Only the first character is lowered, so "NoAccess" becomes "noAccess".
            Assert.Equal("noAccess", Access.NoAccess.ToStringInitialLowerCase());
            // The value 3 splits into Read and Write, in declaration order.
            Assert.Equal(new Enum[] { Access.Read, Access.Write }, (Access.Read | Access.Write).GetFlags());
            // The zero member comes back as a single flag rather than as an empty array.
            Assert.Equal(new Enum[] { Access.NoAccess }, Access.NoAccess.GetFlags());
            Assert.Equal("r", Access.Read.ToValue());
            Assert.Equal(string.Empty, Access.Write.ToValue());
        }

        [Fact]
        public void GuardsThrowOnMissingValues()
        {
            var list = new List<int> { 1 };
            Assert.Same(list, list.ThrowIfNull());
            // The given parameter name travels on the exception. With no name, an
            // ArgumentNullException is still expected.
            Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => ((string)null).ThrowIfNull("name")).ParamName);
            Assert.Throws<ArgumentNullException>(() => ((string)null).ThrowIfNull());
            Assert.Throws<ArgumentException>(() => " ".ThrowIfNullOrWhiteSpace("name"));
            Assert.Throws<ArgumentException>(() => new int[0].ThrowIfNullOrEmpty("list"));
            // A null array and an empty array both give ArgumentException.
            Assert.Throws<ArgumentException>(() => ((int[])null).ThrowIfNullOrEmpty("list"));
            list.ThrowIfNullOrEmpty("list");
            "a".ThrowIfNullOrWhiteSpace("name");
        }

        [Fact]
        public void ChecksUrlsPortsAndPaths()
        {
            // Space, slash, colon, hash, pipe and backtick are escaped with lowercase hex, for
            // example "/" becomes "%2f".
            Assert.Equal("a%20b%2fc%3ad%23e%7cf%60g", "a b/c:d#e|f`g".UrlEncode());
            Assert.Null(((string)null).UrlEncode());
            // The ports 1 and 65535 are both valid, and their outer neighbours 0 and 65536 are
            // not.
            Assert.False(0.IsValidPort());
            Assert.True(1.IsValidPort());
            Assert.True(65535.IsValidPort());
            Assert.False(65536.IsValidPort());
            Assert.True(PathUtility.HasInvalidCharacter("a*b"));
            Assert.True(PathUtility.HasInvalidCharacter("a?b"));
            Assert.True(PathUtility.HasInvalidCharacter("a\0b"));
            // Slashes and dots are allowed, while *, ? and NUL are flagged.
            Assert.False(PathUtility.HasInvalidCharacter("a/b.log"));
        }

        /// <summary>
        /// PropertyChanged fires only through Change, so setting Name alone notifies nobody. This
        /// lets the test decide exactly which changes are announced.
        /// </summary>
        private class Person : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public string Name { get; set; }

            public void Change(string property) => this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
        }

        [Fact]
        public void ObservesOneProperty()
        {
            var person = new Person();
            var names = new List<string>();
            using (person.GetPropertyAsObservable(() => person.Name).Subscribe(names.Add))
            {
                person.Name = "a";
                // Only this notification names Name while the subscription is live, so only "a" is
                // recorded. The value "b" is announced as "Other", and the last Change comes after
                // disposal.
                person.Change(nameof(Person.Name));
                person.Name = "b";
                person.Change("Other");
            }

            person.Change(nameof(Person.Name));
            Assert.Equal(new[] { "a" }, names);
        }

        [Fact]
        public void ReadsSecureStrings()
        {
            var secret = new SecureString();
            // Null and an empty SecureString both count as zero length.
            Assert.True(((SecureString)null).IsNullOrZeroLength());
            Assert.True(secret.IsNullOrZeroLength());
            foreach (var c in "p@ss")
            {
                secret.AppendChar(c);
            }

            Assert.False(secret.IsNullOrZeroLength());
            Assert.Equal("p@ss", secret.ToUnsecureUnicode());
        }
    }
}
