/*
 * Writable headers; Set overwrites an existing value unless overwrite is false.
 */
namespace MassTransit;


public interface SendHeaders :
    Headers
{
    void Set(string key, object value, bool overwrite = true);
}
