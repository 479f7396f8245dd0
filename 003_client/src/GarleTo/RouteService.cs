/*
 * Defines a fixed catalogue of services, each with an id, a display name, executable names and
 * domain suffixes. RestoreBypasses turns a saved selection into the ids to enable, in catalogue
 * order.
 */
using System;
using System.Linq;

namespace GarleTo {
    // Bundled application/domain bypass presets.
    sealed class RouteService {
        internal readonly string Id,Name;
        internal readonly string[] Processes,Domains;
        /// <summary>
        /// The domains come last as a params array, so each preset lists its domains inline.
        /// </summary>
        internal RouteService(string id,string name,string[] processes,params string[] domains){Id=id;Name=name;Processes=processes;Domains=domains;}
        /// <summary>
        /// With no saved selection, every service is enabled. Otherwise a service is enabled if it
        /// was saved, or if it is absent from the known list, so services added since the list was
        /// stored start enabled. A null known list is treated as discord, telegram and youtube. For
        /// example, saved ["discord"] with a null known list keeps discord and adds every later
        /// preset, but drops telegram and youtube.
        /// </summary>
        internal static string[] RestoreBypasses(string[] saved,string[] known){
            if(saved==null) return All.Select(service=>service.Id).ToArray();
            string[] previous = known ?? new[]{"discord","telegram","youtube"};
            return All.Where(service=>saved.Contains(service.Id)||!previous.Contains(service.Id)).Select(service=>service.Id).ToArray();
        }

        /// <summary>
        /// The result order and ids come from this array, not from the saved input. Ids not found
        /// here are silently dropped.
        /// </summary>
        internal static readonly RouteService[] All = {
            new RouteService("discord","Discord",
                new[]{"Discord.exe","DiscordCanary.exe","DiscordPTB.exe","DiscordDevelopment.exe"},
                "discord.com","discord.gg","discordapp.com","discordapp.net","discord.media"),
            new RouteService("telegram","Telegram",new[]{"Telegram.exe"},
                "telegram.org","t.me","telegram.me","telegram.dog","telegra.ph","graph.org","telesco.pe"),
            new RouteService("youtube","YouTube",new string[0],
                "youtube.com","youtu.be","youtube-nocookie.com","googlevideo.com","ytimg.com",
                "youtubei.googleapis.com","youtube.googleapis.com","youtubekids.com"),
            new RouteService("instagram","Instagram",new[]{"Instagram.exe"},
                "instagram.com","cdninstagram.com","ig.me"),
            new RouteService("whatsapp","WhatsApp",new[]{"WhatsApp.exe"},
                "whatsapp.com","whatsapp.net","wa.me"),
            new RouteService("tiktok","TikTok",new[]{"TikTok.exe"},
                "tiktok.com","tiktokv.com","tiktokcdn.com"),
            new RouteService("chatgpt","ChatGPT",new[]{"ChatGPT.exe"},
                "chatgpt.com","openai.com","oaistatic.com","oaiusercontent.com"),
            new RouteService("claude","Claude",new[]{"Claude.exe"},
                "claude.ai","anthropic.com","claudeusercontent.com"),
            new RouteService("cloudflare","Cloudflare",new string[0],
                "cloudflare.com","cloudflareaccess.com")
        };
    }
}
