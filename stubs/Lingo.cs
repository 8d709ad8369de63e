// Stand-in: the platform's Lingo (translation) service, which is not in this repository.
// It keeps each text of a project under a number (the same text, the same number) and answers it.
using Microsoft.AspNetCore.Mvc;

namespace Zennovik.Stubs;

[ApiController]
[Route("lingo")]
public class LingoController : ControllerBase
{
    private static readonly Dictionary<string, int> Keys = new();

    [HttpPost("{project}")]
    public int Key(string project, [FromBody] string text)
    {
        lock (Keys)
        {
            if (!Keys.TryGetValue($"{project}\n{text}", out int key))
            {
                Keys[$"{project}\n{text}"] = key = Keys.Count + 1;
            }
            return key;
        }
    }
}
