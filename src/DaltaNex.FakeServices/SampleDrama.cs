/*
 * Holds a fixed catalogue of twenty-four short drama series as immutable records, built once and
 * shared through a single static read-only list. Each record holds catalogue text, numeric counts,
 * three state flags, a rank and the time of its first episode, all set through the positional
 * constructor. No code here filters, sorts or changes the list, so any ordering or agreement
 * between fields comes only from how the entries are written. Callers read SampleDramas.All and
 * get the same instance on every access.
 */
using System.Collections.Generic;

namespace DaltaNex.FakeServices;

/// <summary>
/// Positional record whose parameter order is the constructor order every catalogue entry relies
/// on, so inserting or reordering parameters shifts all entries. The three adjacent bool flags, or
/// the int fields Episodes, Hue and Rank, can be swapped without any compile error. Equality
/// compares every field by value, Synopsis and FirstEpisodeAt included, so two entries that differ
/// only in text are not equal. In the shown data, Hue lies between 5 and 350, and no entry sets
/// more than one of Downloaded, Queued and FreeNow.
/// </summary>
public sealed record SampleDrama(
    string Id,
    string Title,
    int Episodes,
    long Views,
    string Language,
    string Creator,
    int Hue,
    bool Downloaded,
    bool Queued,
    bool FreeNow,
    int Rank,
    System.DateTimeOffset FirstEpisodeAt,
    string Synopsis);

/// <summary>
/// Static holder whose only member is the catalogue, with no methods and no way to add or remove
/// entries at run time, so any change means editing the initializer. In the data, Episodes ranges
/// from 36 to 100, every Creator starts with @, and the four Spanish entries, vet, ehe, cda and
/// ddo, have Spanish titles and synopses.
/// </summary>
public static class SampleDramas
{
    /// <summary>
    /// Getter-only auto-property set once during type initialization, so every read returns the
    /// same list and the reference cannot be reassigned. Entries are listed out of rank order, but
    /// Rank takes each value from 1 to 24 once and follows Views in descending order: rba with
    /// 61,500,000 views is rank 1, bcb with 48,200,000 is rank 2, down to mph with 1,900,000 at
    /// rank 24, so changing a view count means reranking by hand. Each Id is unique, though nothing
    /// checks it. Every FirstEpisodeAt falls at 12:00 with a zero offset, since default gives a
    /// zero TimeSpan.
    /// </summary>
    public static IReadOnlyList<SampleDrama> All { get; } =
    [
        new("bcb", "The Ring Goes Back in June", 72, 48_200_000, "English", "@velvet.reels", 350, false, false, false, 2,
            new System.DateTimeOffset(2026, 11, 05, 12, 0, 0, default),
            "To save her father’s company, Ava signs a one-year marriage contract with the coldest CEO in the city. His only rule is that she never falls in love."),
        new("rba", "Three Winters Without the Pack", 90, 61_500_000, "English", "@moonlit.reels", 275, false, false, false, 1,
            new System.DateTimeOffset(2026, 10, 28, 12, 0, 0, default),
            "Rejected by her mate in front of the whole pack, Lena leaves with nothing. Three years later she returns as the one wolf he cannot afford to lose."),
        new("dqd", "Divorced at Dawn, Queen by Dusk", 64, 39_100_000, "English", "@citylight.dramas", 20, false, false, true, 3,
            new System.DateTimeOffset(2026, 11, 06, 12, 0, 0, default),
            "Claire signs the divorce papers at sunrise and learns by noon that she owns half of her ex-husband’s empire. By nightfall, everyone who mocked her wants a seat at her table."),
        new("mib", "The Mechanic Is a Billionaire", 62, 5_700_000, "English", "@pinecone.studio", 215, false, true, false, 20,
            new System.DateTimeOffset(2026, 11, 05, 12, 0, 0, default),
            "Everyone in Cedar Falls knows Jake as the man who fixes their trucks. Nobody knows he owns the company that builds them."),
        new("nnk", "The Night Nurse Knows", 42, 12_400_000, "English", "@nightowl.dramas", 195, true, false, false, 14,
            new System.DateTimeOffset(2026, 11, 03, 12, 0, 0, default),
            "On the night shift at St. Agnes, nurse June sees the same visitor at three different bedsides. The hospital wants her to stop asking questions."),
        new("tce", "My Secret Twin Is the CEO", 58, 22_700_000, "English", "@citylight.dramas", 225, false, false, false, 8,
            new System.DateTimeOffset(2026, 11, 02, 12, 0, 0, default),
            "Mia takes her twin sister’s place for one board meeting. Nobody told her that her sister runs the company."),
        new("sdw", "Seven Days Before Hannah’s Wedding", 62, 2_400_000, "English", "@ruby.dramas", 60, false, false, true, 23,
            new System.DateTimeOffset(2026, 11, 06, 12, 0, 0, default),
            "Seven days before Hannah marries someone else, her first love comes home. He has one week to prove he has changed."),
        new("fdb", "Fake Dating My Bodyguard", 55, 27_600_000, "English", "@velvet.reels", 330, true, false, false, 6,
            new System.DateTimeOffset(2026, 10, 25, 12, 0, 0, default),
            "To shake off a stalker ex, pop star Kira hires the quietest bodyguard in the agency to pose as her boyfriend. The cameras love them, and so does he."),
        new("lnp", "Luna of the Northern Pack", 100, 18_300_000, "English", "@moonlit.reels", 290, false, false, false, 10,
            new System.DateTimeOffset(2026, 10, 31, 12, 0, 0, default),
            "Ivy was raised to serve the Northern Pack, not to lead it. Then the old Luna names her heir with her last breath."),
        new("alm", "Her Name on Rowan’s Hand", 48, 9_600_000, "English", "@ruby.dramas", 250, false, true, false, 16,
            new System.DateTimeOffset(2026, 10, 26, 12, 0, 0, default),
            "Cursed to forget his mate every full moon, Alpha Rowan writes her name on his hand. This month, someone washes it off."),
        new("hrw", "She Said Yes, Then Started Counting", 84, 24_600_000, "English", "@citylight.dramas", 340, false, false, false, 7,
            new System.DateTimeOffset(2026, 10, 16, 12, 0, 0, default),
            "On her wedding day, Sophie learns that her groom and her sister planned her ruin. She says yes anyway, and starts counting."),
        new("mdm", "Mom, Dad Is the Mafia Boss", 68, 30_400_000, "English", "@nightowl.dramas", 5, true, false, false, 5,
            new System.DateTimeOffset(2026, 10, 22, 12, 0, 0, default),
            "Six-year-old Leo goes looking for his father and knocks on the door of the most feared man in the city. The man opens it."),
        new("sck", "The Critic Ordered Pie", 36, 8_900_000, "English", "@pinecone.studio", 100, false, false, true, 17,
            new System.DateTimeOffset(2026, 11, 04, 12, 0, 0, default),
            "After losing her restaurant and her fiancé in the same week, chef Nora starts over in her grandmother’s diner. Her first customer is the critic who closed her down."),
        new("cpf", "The Prince Who Hired a Baker", 58, 16_800_000, "English", "@crownreels", 80, false, false, false, 11,
            new System.DateTimeOffset(2026, 10, 21, 12, 0, 0, default),
            "To dodge an arranged marriage, the Crown Prince hires a bakery owner to play his fiancée for one summer. The palace believes it more than they do."),
        new("vet", "Lucía con Otro Nombre", 60, 15_200_000, "Spanish", "@telenovela.corta", 12, false, false, false, 12,
            new System.DateTimeOffset(2026, 11, 01, 12, 0, 0, default),
            "Traicionada el día de su boda, Lucía vuelve a Madrid con otro nombre y un plan. Esta vez nadie la verá venir."),
        new("roh", "Rose from the Roadside Diner", 80, 33_900_000, "English", "@harborlight.tv", 45, false, false, false, 4,
            new System.DateTimeOffset(2026, 10, 19, 12, 0, 0, default),
            "Raised in a roadside diner, Rose learns she is the missing daughter of a shipping family. Her new relatives would prefer she stayed lost."),
        new("hlh", "Heir to the Lighthouse Hotel", 62, 7_200_000, "English", "@harborlight.tv", 180, true, false, false, 18,
            new System.DateTimeOffset(2026, 10, 24, 12, 0, 0, default),
            "Ella inherits a crumbling hotel on the coast from a grandfather she never met. The staff say the real heir still lives in room 9."),
        new("sid", "Four Days at Eldmoor Lodge", 40, 3_800_000, "English", "@crownreels", 235, false, true, false, 22,
            new System.DateTimeOffset(2026, 10, 30, 12, 0, 0, default),
            "A snowstorm traps a palace stylist in a mountain lodge with the duke she insulted on live TV. Four days, one fireplace and no signal."),
        new("ehe", "Las Llaves de los Garza", 74, 11_800_000, "Spanish", "@telenovela.corta", 160, false, false, false, 15,
            new System.DateTimeOffset(2026, 10, 27, 12, 0, 0, default),
            "Mateo trabaja como chófer de los Garza, la familia más rica de Monterrey, sin saber que él es el verdadero heredero. Su jefa lo descubre primero."),
        new("csm", "Contract Signed at Midnight", 70, 14_100_000, "English", "@velvet.reels", 310, false, false, false, 13,
            new System.DateTimeOffset(2026, 10, 20, 12, 0, 0, default),
            "Grace signs a marriage contract at midnight to pay her brother’s hospital bills. The groom never comes to the wedding, but his signature does."),
        new("dqt", "The Don’s Quiet Daughter", 62, 21_300_000, "English", "@nightowl.dramas", 300, false, true, false, 9,
            new System.DateTimeOffset(2026, 10, 12, 12, 0, 0, default),
            "The Don’s daughter has never said a word in public. When her father is shot, she starts talking, and the city listens."),
        new("cda", "Valeria y la Manada en Guerra", 48, 6_300_000, "Spanish", "@telenovela.corta", 265, true, false, false, 19,
            new System.DateTimeOffset(2026, 11, 03, 12, 0, 0, default),
            "Valeria descubre que su prometido es el alfa de una manada en guerra. Ahora ella es su única debilidad."),
        new("mph", "The Mayor’s Daughter of Pine Hollow", 52, 1_900_000, "English", "@pinecone.studio", 125, false, false, false, 24,
            new System.DateTimeOffset(2026, 10, 29, 12, 0, 0, default),
            "The mayor’s daughter comes home to Pine Hollow to sell the family farm. The new neighbour has other plans for it."),
        new("ddo", "Inés y los Doce Días", 50, 4_500_000, "Spanish", "@telenovela.corta", 140, false, false, false, 21,
            new System.DateTimeOffset(2026, 10, 23, 12, 0, 0, default),
            "Tras un accidente, Inés tiene doce días para recordar quién es antes de casarse con un hombre que no reconoce.")
    ];
}
