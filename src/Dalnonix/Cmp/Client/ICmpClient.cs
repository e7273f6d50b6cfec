/*
 * Declares the basic client contract and adds extension overloads that take explicit instance
 * options. Those overloads send through the multi-instance named client and its token URL instead
 * of the defaults. They work only with the concrete CmpClient, so any other ICmpClient
 * implementation, such as a test double, throws NotSupportedException.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Dalnonix.Cmp.Client;

public static class ICmpClientExtensions
{
    public static async Task<T> SendAsync<T>(this ICmpClient client, CmpClientOptionsBase option, string relativeUri, HttpMethod method, object extraData)
    {
        if (client is not CmpClient cmpClient)
        {
            throw new NotSupportedException("The client does not support call the method with option.");
        }

        return await cmpClient.SendAsync<T>(CmpClient.CmpMultiInstancesClientNamed, cmpClient.GetMultiInstancesOptions().CmpTokenUrl, option, relativeUri, method, extraData);
    }

    public static async Task<T> PostAsync<T>(this ICmpClient client, CmpClientOptionsBase option, string relativeUri, object extraData)
    {
        return await client.SendAsync<T>(option, relativeUri, HttpMethod.Post, extraData);
    }
}

public interface ICmpClient
{
    Task<T> SendAsync<T>(string relativeUri, HttpMethod method, object extraData);

    Task<T> PostAsync<T>(string relativeUri, object extraData);

    void EnsureConfiguration();
}
