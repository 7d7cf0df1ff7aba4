// Stand-in for Unity's JsonUtility, handed on to Newtonsoft.Json: public fields only, objects made
// without a constructor when they have no parameterless one, and ArgumentException for bad JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine;

public static class JsonUtility {
    private static readonly JsonSerializerSettings settings = new() { ContractResolver = new PublicFieldResolver() };

    public static string ToJson(object obj) => JsonConvert.SerializeObject(obj, settings);

    public static T FromJson<T>(string json) {
        try {
            return JsonConvert.DeserializeObject<T>(json, settings)!;
        }
        catch (JsonException exception) {
            throw new ArgumentException("JSON parse error: " + exception.Message, exception);
        }
    }

    private sealed class PublicFieldResolver : DefaultContractResolver {
        /// <summary>
        /// Only public fields count here, whereas Unity's JsonUtility also writes private fields
        /// marked SerializeField.
        /// </summary>
        protected override List<MemberInfo> GetSerializableMembers(Type objectType) =>
            objectType.GetFields(BindingFlags.Instance | BindingFlags.Public).Cast<MemberInfo>().ToList();

        protected override JsonObjectContract CreateObjectContract(Type objectType) {
            JsonObjectContract contract = base.CreateObjectContract(objectType);
            if (!objectType.IsValueType && objectType.GetConstructor(Type.EmptyTypes) == null) {
                contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                contract.DefaultCreatorNonPublic = false;
            }
            return contract;
        }
    }
}
