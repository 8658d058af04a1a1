using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ObveRa.Common;
using ObveRa.Common.Models;
using ObveRa.Common.Repository;
using ObveRa.Common.Service;

namespace ObveRa.Tests;

/// <summary>
/// ApiService's methods that show MessageWindow (WPF) on error cannot be compiled here: as
/// Startup.ApiService, this sends their calls straight to the ApiRepository method each one wraps
/// (FetchProductsAsync wraps GetProductsAsync), and the others to ApiService itself.
/// </summary>
public class ApiWithoutWindows : DispatchProxy
{
    private readonly ApiRepository repository = new ApiRepository(new HttpClient());
    private readonly ApiService service = new ApiService(new ApiRepository(new HttpClient()));

    public static void Use()
    {
        JsonConvert.DefaultSettings = () => new JsonSerializerSettings { ContractResolver = new SkipImageSource() };
        typeof(Startup).GetProperty(nameof(Startup.ApiService))!.SetValue(null, Create<IApiService, ApiWithoutWindows>());
    }

    protected override object Invoke(MethodInfo method, object[] args)
    {
        var wrapped = typeof(ApiRepository).GetMethod(method.Name == "FetchProductsAsync" ? "GetProductsAsync" : method.Name);
        return wrapped != null && wrapped.GetParameters().Length == args.Length ? wrapped.Invoke(repository, args) : method.Invoke(service, args);
    }

    /// <summary>Product.ProductImageUrl is an ImageSource (WPF): Product's JSON contract is built here without it.</summary>
    private class SkipImageSource : DefaultContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            if (objectType != typeof(Product)) return base.CreateContract(objectType);
            var contract = new JsonObjectContract(objectType) { DefaultCreator = () => new Product() };
            foreach (var member in objectType.GetProperties().Where(p => p.Name != "ProductImageUrl"))
                contract.Properties.Add(CreateProperty(member, MemberSerialization.OptOut));
            return contract;
        }
    }
}
