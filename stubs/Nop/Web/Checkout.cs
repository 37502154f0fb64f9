// Stand-in for the host's registration of the topic, picture, newsletter services and order settings, and for its topic
// pages (route "Topic", t/{SeName}, the topic's system name as its SEO name) and picture files (images/{id}_{name}.{ext}).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Topics;

namespace Nop.Web.StandIn
{
	public static class NopCheckoutStandInExtensions
	{
		public static IServiceCollection AddNopCheckoutStandIn(this IServiceCollection services)
		{
			services.AddSingleton<ITopicService, TopicService>();
			services.AddSingleton<IPictureService, PictureService>();
			services.AddSingleton<INewsLetterSubscriptionService, NewsLetterSubscriptionService>();
			return services.AddNopSettings<OrderSettings>();
		}

		public static IEndpointRouteBuilder MapNopCheckoutStandIn(this IEndpointRouteBuilder endpoints)
		{
			endpoints.MapGet("t/{SeName}", async (string seName, ITopicService topics) =>
				await topics.GetTopicBySystemNameAsync(seName) is { } topic
					? Results.Content($"<h1>{System.Net.WebUtility.HtmlEncode(topic.Title)}</h1>{topic.Body}", "text/html")
					: Results.NotFound()).WithMetadata(new RouteNameMetadata("Topic"));
			endpoints.MapGet("images/{id:int}_{name}", async (int id, IRepository<Core.Domain.Media.Picture> pictures) =>
				await pictures.GetByIdAsync(id) is { BinaryData: not null } picture
					? Results.File(picture.BinaryData, picture.MimeType ?? "image/png")
					: Results.NotFound());
			return endpoints;
		}
	}
}
