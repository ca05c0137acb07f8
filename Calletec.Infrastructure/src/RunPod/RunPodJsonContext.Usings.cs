using System.Text.Json;
using System.Text.Json.Nodes;
using Calletec.Infrastructure.RunPod.Model;

namespace Calletec.Infrastructure.RunPod;
