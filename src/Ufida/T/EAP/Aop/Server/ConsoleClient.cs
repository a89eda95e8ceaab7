/*
 * Runs a text session for one client. Serve reads lines and passes each to Execute. Execute splits
 * the line with Tokenize and handles "login" itself through Server.Login. Any other command goes
 * to ServiceHost: each overload of the named method is tried by converting the tokens to its
 * parameter types, and the best fit is invoked. The reply is printed with Format, and after it
 * come the broadcasts queued for the session. The session field carries over from one command to
 * the next, so a client must log in before it calls anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Ufida.T.EAP.Aop.Session;

namespace Ufida.T.EAP.Aop.Server
{
    /// <summary>
    /// Serves one client on a text stream, one command a line:
    /// "login LoginID", "Interface.method arg ...", "quit". Arguments are plain text (null,
    /// numbers, true/false, "quoted text") or XML for value classes and arrays.
    /// </summary>
    public class ConsoleClient
    {
        /// <summary>
        /// Every reply, error and broadcast line is written here, one per line.
        /// </summary>
        private readonly TextWriter output;
        /// <summary>
        /// Stays null until a login succeeds, and each later login replaces it.
        /// </summary>
        private UserSession session;

        public ConsoleClient(TextWriter output)
        {
            this.output = output;
        }

        public void Serve(TextReader input)
        {
            string line;
            // A null from ReadLine means the stream has ended, and the loop stops as "quit" would.
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines that start with # are skipped.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line == "quit")
                    break;
                Execute(line);
            }
            // Only marks the connection as gone; the session and what it holds stay on the server.
            if (session != null)
                Server.Disconnect(session);
        }

        public void Execute(string line)
        {
            // Expects at least one token; Serve never passes a blank line.
            List<Token> tokens = Tokenize(line);
            string command = tokens[0].Text;
            try
            {
                if (command == "login")
                {
                    // The new login replaces the client's previous session for good.
                    if (session != null)
                        Server.Disconnect(session);
                    // Cleared before Login, so if Login throws, the client is left with no session
                    // and later calls are refused.
                    session = null;
                    // "login" with no id throws here on tokens[1], and the catch below prints it
                    // as an error.
                    session = Server.Login(tokens[1].Text, "127.0.0.1");
                    output.WriteLine("ok " + session.ID);
                    return;
                }
                if (session == null)
                    throw new InvalidOperationException("请先登录: login <LoginID>");
                // The last dot splits the command, so a full interface name also works:
                // "Ufida.T.EAP.Interface.IFoo.bar" gives "Ufida.T.EAP.Interface.IFoo" and "bar".
                int dot = command.LastIndexOf('.');
                if (dot < 0)
                    throw new ArgumentException("命令应为 <Interface>.<method>: " + command);
                // Dropping the command leaves the arguments, with token i matching parameter i.
                tokens.RemoveAt(0);
                MethodInfo method;
                object result = Call(command.Substring(0, dot), command.Substring(dot + 1), tokens, out method);
                // A void method answers "ok"; any other prints its result, including "null".
                output.WriteLine(method.ReturnType == typeof(void) ? "ok" : Format(result));
            }
            catch (Exception e)
            {
                // ServiceHost rethrows a service's own exception, so the service's exception type
                // and message appear here.
                output.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            }
            finally
            {
                if (session != null)
                {
                    // Runs after every command, failed ones included, so broadcasts come out after
                    // that command's reply.
                    foreach (object message in session.takeMessages())
                        output.WriteLine("broadcast: " + message);
                }
            }
        }

        /// <summary>
        /// Picks one overload of methodName. Every overload whose parameters all accept the tokens
        /// is a candidate, and the one with the most XML tokens bound to non-string parameters
        /// wins. Example: for "&lt;ArrayOfAnyType&gt;…" with foo(string) and foo(IList), both fit,
        /// but the string overload scores 0 and the IList overload scores 1, so foo(IList) is
        /// called.
        /// </summary>
        private object Call(string interfaceName, string methodName, List<Token> tokens, out MethodInfo best)
        {
            Type iface = ServiceHost.getInterface(interfaceName);
            best = null;
            object[] bestArgs = null;
            int bestScore = -1;
            // getMethods returns only overloads with tokens.Count parameters, so parameters[i]
            // always exists.
            foreach (MethodInfo method in ServiceHost.getMethods(iface, methodName, tokens.Count))
            {
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = new object[tokens.Count];
                int score = 0;
                bool fits = true;
                for (int i = 0; i < args.Length && fits; i++)
                {
                    fits = Convert(tokens[i], parameters[i].ParameterType, out args[i]);
                    if (fits && tokens[i].Text.StartsWith("<") && parameters[i].ParameterType != typeof(string))
                        score++;
                }
                // A strict comparison means that among equal scores the earliest one in
                // getMethods' order is kept.
                if (fits && score > bestScore)
                {
                    best = method;
                    bestArgs = args;
                    bestScore = score;
                }
            }
            // Reached when no overload accepts all the tokens.
            if (best == null)
                throw new MissingMethodException(interfaceName, methodName);
            return ServiceHost.Invoke(session, iface, best, bestArgs);
        }

        /// <summary>
        /// Tells whether a token can bind to type, and gives the converted value; a false result
        /// only rules out this overload.
        /// </summary>
        private static bool Convert(Token token, Type type, out object value)
        {
            value = null;
            // Only the unquoted word null becomes null, and only for reference types; "null" in
            // quotes is the text null.
            if (!token.Quoted && token.Text == "null")
                return !type.IsValueType;
            // String and object parameters take the raw text, so XML passed to a string parameter
            // stays text.
            if (type == typeof(string) || type == typeof(object))
            {
                value = token.Text;
                return true;
            }
            try
            {
                // Enum names match without regard to case.
                if (type.IsEnum)
                    value = Enum.Parse(type, token.Text, true);
                else if (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime))
                    value = System.Convert.ChangeType(token.Text, type, CultureInfo.CurrentCulture);
                else if (token.Text.StartsWith("<"))
                    value = new XmlSerializer(SerializedType(type), KnownTypes).Deserialize(new StringReader(token.Text));
                else
                    return false;
                // The value must still fit the parameter: an ArrayList read back for an IList
                // passes, but an element of another class fails.
                return type.IsInstanceOfType(value);
            }
            catch (Exception)
            {
                // Any parse or XML error just means this overload does not fit.
                return false;
            }
        }

        /// <summary>
        /// What lists in XML may hold besides plain values: lists, and the value classes of the
        /// ValueObject namespaces that XML can carry. ArrayList comes first, so that a list in a
        /// list is read back as an ArrayList.
        /// </summary>
        private static readonly Type[] KnownTypes = new[] { typeof(ArrayList) }.Concat(typeof(ConsoleClient).Assembly.GetTypes()
            .Where(t => t.IsPublic && t.Namespace != null && t.Namespace.StartsWith("Ufida.T.EAP.ValueObject") && Xml(t))).ToArray();

        /// <summary>
        /// Constructing an XmlSerializer throws for a type that XML can't carry; that throw is the
        /// test.
        /// </summary>
        private static bool Xml(Type type)
        {
            try
            {
                new XmlSerializer(type);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// An interface such as IList travels as the list class that implements it.
        /// </summary>
        private static Type SerializedType(Type type)
        {
            return type == typeof(IList) || type == typeof(ICollection) ? typeof(ArrayList) : type;
        }

        /// <summary>
        /// Turns a result into one line of text. Dictionaries, tables and lists are formatted item
        /// by item with Format itself.
        /// </summary>
        public static string Format(object value)
        {
            if (value == null)
                return "null";
            // Strings are printed without quotes.
            if (value is string)
                return (string)value;
            if (value is bool)
                return (bool)value ? "true" : "false";
            // Uses the same culture as Convert, so printed numbers can be passed back in as
            // arguments.
            if (value.GetType().IsPrimitive || value is decimal || value is DateTime || value is Enum)
                return System.Convert.ToString(value, CultureInfo.CurrentCulture);
            // Printed as {key=value, ...}, for example {a=1, b=true}.
            if (value is IDictionary)
            {
                List<string> entries = new List<string>();
                foreach (DictionaryEntry entry in (IDictionary)value)
                    entries.Add(Format(entry.Key) + "=" + Format(entry.Value));
                return "{" + string.Join(", ", entries.ToArray()) + "}";
            }
            // Printed as a list of rows, each row being {column=value, ...}; a database null
            // prints as null.
            if (value is DataTable)
            {
                List<string> rows = new List<string>();
                foreach (DataRow row in ((DataTable)value).Rows)
                {
                    List<string> fields = new List<string>();
                    foreach (DataColumn column in row.Table.Columns)
                        fields.Add(column.ColumnName + "=" + Format(row.IsNull(column) ? null : row[column]));
                    rows.Add("{" + string.Join(", ", fields.ToArray()) + "}");
                }
                return "[" + string.Join(", ", rows.ToArray()) + "]";
            }
            // Only ArrayList and plain object[] are printed as lists; a typed array such as
            // string[] falls through to XML.
            if (value is ArrayList || (value is object[] && value.GetType() == typeof(object[])))
            {
                List<string> items = new List<string>();
                foreach (object item in (IList)value)
                    items.Add(Format(item));
                return "[" + string.Join(", ", items.ToArray()) + "]";
            }
            // A class that XML can't carry (a MailAddress, say) prints as its text.
            if (!Xml(value.GetType()))
                return value.ToString();
            // No declaration, no namespace attributes and no indenting, so the XML stays on one
            // line and can be sent back as an argument.
            StringBuilder xml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // An empty prefix mapping stops the serializer from adding the xsi and xsd namespace
            // attributes.
            namespaces.Add("", "");
            using (XmlWriter writer = XmlWriter.Create(xml, settings))
            {
                new XmlSerializer(value.GetType(), KnownTypes).Serialize(writer, value, namespaces);
            }
            return xml.ToString();
        }

        /// <summary>
        /// Quoted tells "null" written in quotes apart from the bare word null.
        /// </summary>
        private struct Token
        {
            public string Text;
            public bool Quoted;
        }

        /// <summary>
        /// Splits a line into three kinds of token: quoted text, a whole XML element, or a bare
        /// word that runs to the next whitespace.
        /// </summary>
        private static List<Token> Tokenize(string line)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    i++;
                    continue;
                }
                Token token = new Token();
                StringBuilder text = new StringBuilder();
                if (line[i] == '"')
                {
                    token.Quoted = true;
                    for (i++; i < line.Length && line[i] != '"'; i++)
                    {
                        // A backslash makes the next character literal, so "a\"b" gives a"b.
                        if (line[i] == '\\' && i + 1 < line.Length)
                            i++;
                        text.Append(line[i]);
                    }
                    // Skips the closing quote; if the quote is never closed, i passes the end and
                    // the loop stops.
                    i++;
                }
                else if (line[i] == '<')
                {
                    int start = i;
                    // The element runs to its matching closing tag, so spaces inside the XML do
                    // not split it.
                    i = EndOfElement(line, i);
                    text.Append(line, start, i - start);
                }
                else
                {
                    for (; i < line.Length && !char.IsWhiteSpace(line[i]); i++)
                        text.Append(line[i]);
                }
                token.Text = text.ToString();
                tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>
        /// The index just past the XML element that starts at i.
        /// </summary>
        private static int EndOfElement(string line, int i)
        {
            // Walks the line tag by tag and tracks nesting depth. In "<a><b/></a> x", <a> raises
            // the depth to 1, <b/> leaves it unchanged, and </a> brings it back to 0, so the index
            // just past "</a>" is returned.
            int depth = 0;
            while (i < line.Length)
            {
                if (line[i] != '<')
                {
                    i++;
                    continue;
                }
                int start = i;
                char quote = '\0';
                // A '>' inside a quoted attribute value does not end the tag.
                for (i++; i < line.Length && (quote != '\0' || line[i] != '>'); i++)
                {
                    if (quote == '\0' && (line[i] == '"' || line[i] == '\''))
                        quote = line[i];
                    else if (line[i] == quote)
                        quote = '\0';
                }
                i++;
                char kind = start + 1 < line.Length ? line[start + 1] : ' ';
                if (kind == '/')
                    depth--;
                else if (kind != '?' && kind != '!' && line[i - 2] != '/')
                    depth++;
                // Declarations (<?…?>) and comments or doctypes (<!…>) neither change the depth
                // nor end the element, so a leading declaration stays in the token.
                if (depth <= 0 && kind != '?' && kind != '!')
                    return Math.Min(i, line.Length);
            }
            // An element that is never closed takes the rest of the line.
            return line.Length;
        }
    }
}
