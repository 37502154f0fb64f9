// Stand-in for nopCommerce's topics, pictures, newsletter subscriptions and order settings that the checkout page reads:
// in-memory entities (IRepository<T>) and their services.
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Topics;
using Nop.Data;

namespace Nop.Core.Domain.Topics
{
	public class Topic : BaseEntity
	{
		public string SystemName { get; set; } public string Title { get; set; } public string Body { get; set; }
		public bool Published { get; set; } = true; public int StoreId { get; set; }
	}
}

namespace Nop.Core.Domain.Media
{
	public class Picture : BaseEntity
	{
		public string MimeType { get; set; } public string SeoFilename { get; set; } public byte[] BinaryData { get; set; }
	}
}

namespace Nop.Core.Domain.Messages
{
	public class NewsLetterSubscription : BaseEntity
	{
		public Guid NewsLetterSubscriptionGuid { get; set; } public string Email { get; set; } public bool Active { get; set; }
		public int StoreId { get; set; } public DateTime CreatedOnUtc { get; set; }
	}
}

namespace Nop.Core.Domain.Orders
{
	public class OrderSettings : ISettings
	{
		public bool TermsOfServiceOnOrderConfirmPage { get; set; } public bool TermsOfServicePopup { get; set; }
	}
}

namespace Nop.Services.Topics
{
	public interface ITopicService
	{
		Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0, bool showHidden = false);
	}

	// a topic of the store (StoreId) or of all stores (0)
	public class TopicService(IRepository<Topic> topicRepository) : ITopicService
	{
		public Task<Topic> GetTopicBySystemNameAsync(string systemName, int storeId = 0, bool showHidden = false) =>
			topicRepository.Table.Where(t => t.SystemName.Equals(systemName ?? "", StringComparison.OrdinalIgnoreCase) && (showHidden || t.Published)
				&& (storeId == 0 || t.StoreId == 0 || t.StoreId == storeId)).OrderByDescending(t => t.StoreId).FirstOrDefaultAsync();
	}
}

namespace Nop.Services.Media
{
	public interface IPictureService
	{
		Task<Picture> GetPictureByIdAsync(int pictureId);
		Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
	}

	// pictures are served by the host at images/{id}_{seo name}.{extension}
	public class PictureService(IRepository<Picture> pictureRepository, IWebHelper webHelper) : IPictureService
	{
		public Task<Picture> GetPictureByIdAsync(int pictureId) => pictureRepository.GetByIdAsync(pictureId);

		/// <summary>
		/// targetSize is ignored in this stub and every size gives the same URL, whereas
		/// nopCommerce makes and links a thumbnail scaled to the requested size.
		/// </summary>
		public async Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
		{
			var picture = await GetPictureByIdAsync(pictureId);
			if (picture?.BinaryData == null)
				return showDefaultPicture ? (storeLocation ?? webHelper.GetStoreLocation()) + "images/default-image.png" : string.Empty;
			var extension = picture.MimeType?.Split('/').Last() ?? "png";
			return $"{storeLocation ?? webHelper.GetStoreLocation()}images/{picture.Id}_{picture.SeoFilename ?? "picture"}.{extension}";
		}
	}
}

namespace Nop.Services.Messages
{
	public interface INewsLetterSubscriptionService
	{
		Task<NewsLetterSubscription> GetNewsLetterSubscriptionByEmailAndStoreIdAsync(string email, int storeId);
		Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription subscription, bool publishSubscriptionEvents = true);
		Task UpdateNewsLetterSubscriptionAsync(NewsLetterSubscription subscription, bool publishSubscriptionEvents = true);
	}

	public class NewsLetterSubscriptionService(IRepository<NewsLetterSubscription> subscriptionRepository) : INewsLetterSubscriptionService
	{
		public Task<NewsLetterSubscription> GetNewsLetterSubscriptionByEmailAndStoreIdAsync(string email, int storeId) =>
			subscriptionRepository.Table.FirstOrDefaultAsync(s => s.StoreId == storeId && s.Email.Equals((email ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

		/// <summary>
		/// publishSubscriptionEvents is ignored in this stub, whereas nopCommerce publishes a
		/// subscription event when it is true.
		/// </summary>
		public Task InsertNewsLetterSubscriptionAsync(NewsLetterSubscription subscription, bool publishSubscriptionEvents = true)
		{
			subscription.Email = CommonHelper.IsValidEmail(subscription.Email) ? subscription.Email.Trim() : throw new NopException("Wrong email");
			if (subscription.NewsLetterSubscriptionGuid == Guid.Empty)
				subscription.NewsLetterSubscriptionGuid = Guid.NewGuid();
			if (subscription.CreatedOnUtc == default)
				subscription.CreatedOnUtc = DateTime.UtcNow;
			return subscriptionRepository.InsertAsync(subscription);
		}

		/// <summary>
		/// Only saves in this stub, with no email check and no events, unlike nopCommerce, which
		/// validates the email and can publish subscribe or unsubscribe events.
		/// </summary>
		public Task UpdateNewsLetterSubscriptionAsync(NewsLetterSubscription subscription, bool publishSubscriptionEvents = true) =>
			subscriptionRepository.UpdateAsync(subscription);
	}
}
