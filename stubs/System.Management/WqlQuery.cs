// Stand-in for the WQL engine of System.Management (WMI), which Mono does not implement.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Parses the simple WQL the client uses, "SELECT * | a, b FROM Class [WHERE Prop = value]",
    /// and selects from the rows <see cref="MachineClasses"/> reads from this machine.
    /// </summary>
    internal static class WqlQuery
    {
        /// <summary>
        /// Only "SELECT columns FROM Class" with at most one "Prop = value" condition parses here;
        /// a WHERE with AND, OR, LIKE or another operator such as &lt;&gt; gives "Invalid query",
        /// whereas WMI's WQL accepts them.
        /// </summary>
        private static readonly Regex Syntax = new Regex(
            @"^\s*SELECT\s+(?<cols>\*|\w+(\s*,\s*\w+)*)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<prop>\w+)\s*=\s*(?<val>'[^']*'|""[^""]*""|[^\s'""]+))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        internal static IEnumerable<ManagementObject> Run(string query)
        {
            Match m = Syntax.Match(query ?? "");
            if (!m.Success)
            {
                throw new ManagementException("Invalid query ");
            }

            string[] schema;
            Func<IEnumerable<Dictionary<string, object>>> rows;
            if (!MachineClasses.TryGet(m.Groups["cls"].Value, out schema, out rows))
            {
                throw new ManagementException("Invalid class ");
            }

            string[] columns = m.Groups["cols"].Value == "*"
                ? schema
                : m.Groups["cols"].Value.Split(',').Select(c => c.Trim()).ToArray();
            string prop = m.Groups["prop"].Success ? m.Groups["prop"].Value : null;
            if (columns.Concat(prop == null ? new string[0] : new[] { prop })
                .Any(c => !schema.Contains(c, StringComparer.OrdinalIgnoreCase)))
            {
                throw new ManagementException("Invalid query ");
            }
            string value = prop == null ? null : m.Groups["val"].Value.Trim('\'', '"');

            return Select(rows(), columns, prop, value);
        }

        private static IEnumerable<ManagementObject> Select(IEnumerable<Dictionary<string, object>> rows, string[] columns, string prop, string value)
        {
            foreach (Dictionary<string, object> row in rows)
            {
                // WQL compares strings case-insensitively, and a null property equals nothing.
                if (prop != null && (row[prop] == null
                    || !string.Equals(Convert.ToString(row[prop], CultureInfo.InvariantCulture), value, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                var selected = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (string column in columns)
                {
                    selected[column] = row[column];
                }
                yield return new ManagementObject(selected);
            }
        }
    }
}
