// Stand-in for the library's missing bus runtime: an in-process bus for the dashboard, the example and the tests.
namespace Stubs.Bus;

using MassTransit;


public class StubHeaders :
    SendHeaders
{
    readonly Dictionary<string, object> _headers = new(StringComparer.OrdinalIgnoreCase);

    public void Set(string key, object value, bool overwrite = true)
    {
        if (overwrite || !_headers.ContainsKey(key))
            _headers[key] = value;
    }

    public IEnumerable<KeyValuePair<string, object>> GetAll()
    {
        return _headers;
    }
}
