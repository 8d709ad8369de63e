/*
 * Gathers the Newtonsoft JSON helpers the other code relies on: serialization with a chosen loop
 * and null policy, population of objects from dictionaries, typed reads from loose dictionaries,
 * property copying by reflection, and Dapper parameter building. It also builds JSON envelopes
 * that carry a type name without its version, plus naming helpers for bus routing keys, exchanges
 * and queues.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zennovik.Core.Domain.Interfaces;
using Zennovik.Core.Domain.Models;

namespace Zennovik.Core.Common;

/// <summary>Conversions between models, entities, JSON and the bus</summary>
public static class ObjectMapper
{
    /// <summary>
    /// By default a reference loop throws and null values are written; Settings sets both per call.
    /// </summary>
    public static string Serialize(this object value, ReferenceLoopHandling loopHandling = ReferenceLoopHandling.Error, bool ignoreNullValues = false) =>
        JsonConvert.SerializeObject(value, Settings(loopHandling, ignoreNullValues));

    /// <summary>
    /// Serializes synchronously and wraps the finished string in a completed task.
    /// </summary>
    public static Task<string> SerializeAsync(this object value) => Task.FromResult(value.Serialize());

    /// <summary>JSON of the values that are set</summary>
    public static string ToJson(this object value) => value.Serialize(ignoreNullValues: true);

    public static T Deserialize<T>(this string json, bool ignoreNullValues = false) =>
        JsonConvert.DeserializeObject<T>(json, Settings(ReferenceLoopHandling.Error, ignoreNullValues));

    private static JsonSerializerSettings Settings(ReferenceLoopHandling loopHandling, bool ignoreNullValues) => new()
    {
        ReferenceLoopHandling = loopHandling,
        NullValueHandling = ignoreNullValues ? NullValueHandling.Ignore : NullValueHandling.Include
    };

    /// <summary>
    /// The type name comes from T, not from the model's runtime type, so a derived model is labeled
    /// as T; ToJsonFetch below uses the runtime type instead.
    /// </summary>
    public static IJsonStore ToJsonStoreObject<T>(object model, bool ignoreNullValues = false) => new JsonStore
    {
        ObjectType = typeof(T).AssemblyQualifiedNameWithNoVersion(),
        Data = model.Serialize(ignoreNullValues: ignoreNullValues)
    };

    public static IJsonFetch ToJsonFetch(this object value) => new JsonStore
    {
        ObjectType = value.GetType().AssemblyQualifiedNameWithNoVersion(),
        Data = value.Serialize()
    };

    /// <summary>A new T with the values of the properties of the same name</summary>
    public static T CopyProperties<T>(this object source) where T : new()
    {
        var target = new T();
        // Every public property of the source's runtime type is tried, and CopySelectedProperties
        // skips any name the target lacks.
        source.CopySelectedProperties(target, source.GetType().GetProperties().Select(p => p.Name));
        return target;
    }

    public static void CopySelectedProperties(this object source, object target, IEnumerable<string> propertyNames)
    {
        foreach (var name in propertyNames)
        {
            var from = source.GetType().GetProperty(name);
            var to = target.GetType().GetProperty(name);
            // A value is copied only when the target's type can hold the source's type. For
            // example, int to int? copies, while int? to int and string to Guid are skipped
            // without error.
            if (from?.CanRead == true && to?.CanWrite == true && to.PropertyType.IsAssignableFrom(from.PropertyType))
                to.SetValue(target, from.GetValue(source));
        }
    }

    /// <summary>Sets the properties of the target that the dictionary names</summary>
    public static void ToObject(this IDictionary<string, object> values, object target) =>
        JsonConvert.PopulateObject(values.Serialize(), target);

    /// <summary>
    /// Guid.Parse throws ArgumentNullException for null and FormatException for text that is not a
    /// GUID.
    /// </summary>
    public static Guid ConvertToGuid(this string value) => Guid.Parse(value);

    public static bool TryGetValue<T>(this IDictionary<string, object> values, string key, out T value)
    {
        value = default;
        // A missing key and a key holding null both return false, with value left at its default.
        if (!values.TryGetValue(key, out object found) || found is null) return false;
        // Going through JToken converts stored values, so a string holding a GUID becomes a Guid
        // and a long 5 becomes int 5. A value that cannot convert throws.
        value = JToken.FromObject(found).ToObject<T>();
        return true;
    }

    /// <summary>The values named in the filter list as SQL parameters</summary>
    public static DynamicParameters ToDynamicParameters(this IEnumerable<string> filterList, IDictionary<string, object> values)
    {
        var parameters = new DynamicParameters();
        foreach (var name in filterList)
        {
            // A name missing from values is still added, with a null value.
            values.TryGetValue(name, out object value);
            // Strings that parse as GUIDs are bound as Guid rather than text, while "abc" stays a
            // string.
            parameters.Add(name, value is string s && Guid.TryParse(s, out Guid id) ? id : value);
        }
        return parameters;
    }

    /// <summary>
    /// Leaves out version, culture and public key token, giving "Namespace.Type, AssemblyName".
    /// </summary>
    public static string AssemblyQualifiedNameWithNoVersion(this Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";

    public static string GetRoutingKey(this Type type) => type.Name;

    /// <summary>
    /// For DatabaseSync this gives exchange:DatabaseSync, while the routing key and the queue name
    /// are the bare type name.
    /// </summary>
    public static string GetExchangeName(this Type type) => $"exchange:{type.Name}";

    public static string GetQueueName(this Type type) => type.Name;

    /// <summary>
    /// Keeps only the exception's message, and IsSuccessfullyCompleted stays at its default of
    /// false.
    /// </summary>
    public static MessageStatus ToException(this Exception exception) => new() { Message = exception.Message };

    public static IMessage ToError(this IMessage message)
    {
        // Changes and returns the same instance so the call can be chained.
        message.IsSuccessfullyCompleted = false;
        return message;
    }
}
