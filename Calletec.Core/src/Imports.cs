global using System.Collections.Frozen;
global using System.Globalization;
global using System.Security.Cryptography;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using System.Text.RegularExpressions;
global using Calletec.Core.Consent;
global using Calletec.Core.Common;
