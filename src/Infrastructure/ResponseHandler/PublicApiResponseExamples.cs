/*
 * Swagger example providers from Swashbuckle.AspNetCore.Filters, each returning a fixed failure
 * PublicApiResponse for one HTTP status: 400, 401, 404 or 500. They take no input and build a new,
 * equal object on every call.
 */
using Swashbuckle.AspNetCore.Filters;

namespace BrameRix.Infrastructure.ResponseHandler;

public class PublicApiResponse_BadRequestExample : IExamplesProvider<PublicApiResponse>
{
    public PublicApiResponse GetExamples()
    {
        return new PublicApiResponse(false, 400, "request issue description");
    }
}

public class PublicApiResponse_UnauthorizedExample : IExamplesProvider<PublicApiResponse>
{
    public PublicApiResponse GetExamples()
    {
        return new PublicApiResponse(false, 401, "Unauthorized, invalid Authorization header value in request.");
    }
}

public class PublicApiResponse_NotFoundExample : IExamplesProvider<PublicApiResponse>
{
    public PublicApiResponse GetExamples()
    {
        return new PublicApiResponse(false, 404, "requested indicator were not found.");
    }
}

public class PublicApiResponse_InternalServerErrorExample : IExamplesProvider<PublicApiResponse>
{
    public PublicApiResponse GetExamples()
    {
        return new PublicApiResponse(false, 500, "Error in .....");
    }
}
