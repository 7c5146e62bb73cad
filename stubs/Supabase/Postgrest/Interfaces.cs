// Stands in for Supabase.Postgrest.Interfaces.IPostgrestTable<T> (postgrest-csharp): the query builder callers chain.
using System.Linq.Expressions;
using Supabase.Postgrest.Models;
using Supabase.Postgrest.Responses;

namespace Supabase.Postgrest.Interfaces;

/// <summary>
/// Declares the chainable query builder. Filter, order, paging, projection and Set calls each
/// return a builder, and Get, Single, Insert, Upsert, Update and Delete run it asynchronously.
/// </summary>
public interface IPostgrestTable<T> where T : BaseModel, new()
{
    IPostgrestTable<T> Where(Expression<Func<T, bool>> predicate);
    IPostgrestTable<T> Filter<TCriterion>(string columnName, Constants.Operator op, TCriterion? criterion);
    IPostgrestTable<T> Filter<TCriterion>(Expression<Func<T, object>> predicate, Constants.Operator op, TCriterion? criterion);
    IPostgrestTable<T> Order(string column, Constants.Ordering ordering, Constants.NullPosition nullPosition = Constants.NullPosition.First);
    IPostgrestTable<T> Order(Expression<Func<T, object>> predicate, Constants.Ordering ordering, Constants.NullPosition nullPosition = Constants.NullPosition.First);
    IPostgrestTable<T> Limit(int limit, string? foreignTableName = null);
    IPostgrestTable<T> Offset(int offset, string? foreignTableName = null);
    IPostgrestTable<T> Range(int from, int to);
    IPostgrestTable<T> Select(string columnQuery);
    IPostgrestTable<T> Select(Expression<Func<T, object[]>> predicate);
    IPostgrestTable<T> Set(Expression<Func<T, object>> keySelector, object? value);

    Task<ModeledResponse<T>> Get(CancellationToken cancellationToken = default);
    Task<T?> Single(CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Insert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Insert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Upsert(T model, QueryOptions? options = null, CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Upsert(ICollection<T> models, QueryOptions? options = null, CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Update(QueryOptions? options = null, CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Update(T model, QueryOptions? options = null, CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Delete(QueryOptions? options = null, CancellationToken cancellationToken = default);
    Task<ModeledResponse<T>> Delete(T model, QueryOptions? options = null, CancellationToken cancellationToken = default);
}
