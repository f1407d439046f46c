/*
 * Turns tag keys of the form tag_<Name>_<Category> into display names through one fixed
 * dictionary. NameOf is the only lookup; it returns null for a null, empty or unlisted key so the
 * caller can fall back, and Count reports how many keys the dictionary holds. The shown code never
 * changes the dictionary after its initializer runs. Matching is exact, so a key must be spelled
 * with the same case as its entry, including the category suffix.
 */
namespace DaltaNex.Services;

/// <summary>
/// Everything here is static and reads the single Names dictionary, so there is nothing to
/// construct or set up before calling NameOf or Count.
/// </summary>
public static class TikTokTagNames
{
    /// <summary>
    /// This counts distinct keys in Names, not initializer lines: a key written twice in the
    /// initializer occupies one entry.
    /// </summary>
    public static int Count => Names.Count;

    /// <summary>The display name for a tag_* key, or null when the key isn't one we know (so the
    /// caller can fall back rather than show "tag_Modernday_Era").</summary>
    public static string NameOf(string tagKey)
        => !string.IsNullOrEmpty(tagKey) && Names.TryGetValue(tagKey, out var n) ? n : null;

    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive, so NameOf("tag_Modernday_Era") gives
    /// "Modern day" but NameOf("tag_modernday_era") gives null. Keys end in either a capitalised or
    /// a lower-case category (for example "_Relationship" and "_relationship"), and each must be
    /// looked up exactly as written here. Because the initializer uses indexer assignment, adding a
    /// key that is already listed does not throw; the later value replaces the earlier one and
    /// Count stays the same.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["tag_Aloof_CharacterProfile"] = "Aloof",
        ["tag_Alternatereality_Era"] = "Alternate reality",
        ["tag_Alwayslucky_CharacterProfile"] = "Always lucky",
        ["tag_Aristocracy_GeneralSettings"] = "Aristocracy",
        ["tag_Artist_LeadCharacterIdentity"] = "Artist",
        ["tag_Athlete_LeadCharacterIdentity"] = "Athlete",
        ["tag_Billionaire_LeadCharacterIdentity"] = "Billionaire",
        ["tag_Bodydouble_CharacterProfile"] = "Body double",
        ["tag_Bosslady_CharacterProfile"] = "Boss lady",
        ["tag_Bromance_Relationship"] = "Bromance",
        ["tag_Celebrity_GeneralSettings"] = "Celebrity",
        ["tag_Childhoodsweethearts_Relationship"] = "Childhood sweethearts",
        ["tag_ColdCEO_LeadCharacterIdentity"] = "Cold CEO",
        ["tag_Couples_LeadCharacterIdentity"] = "Couples",
        ["tag_Crimelord_LeadCharacterIdentity"] = "Crime lord",
        ["tag_Cultivation_GeneralSettings"] = "Cultivation",
        ["tag_Cutekids_LeadCharacterIdentity"] = "Cute kids",
        ["tag_Darkromance_Relationship"] = "Dark romance",
        ["tag_Divinemaster_LeadCharacterIdentity"] = "Divine master",
        ["tag_Elite_CharacterProfile"] = "Elite",
        ["tag_Empress_LeadCharacterIdentity"] = "Empress",
        ["tag_Enemiestolovers_Relationship"] = "Enemies to lovers",
        ["tag_Familybonds_Relationship"] = "Family bonds",
        ["tag_Fantasy_GeneralSettings"] = "Fantasy",
        ["tag_Fatherhood_LeadCharacterIdentity"] = "Fatherhood",
        ["tag_Femalegrowth_CharacterProfile"] = "Female growth",
        ["tag_Friendstolovers_Relationship"] = "Friends to lovers",
        ["tag_Genius_LeadCharacterIdentity"] = "Genius",
        ["tag_Gloriousreturn_CharacterProfile"] = "Glorious return",
        ["tag_Groupfavorite_CharacterProfile"] = "Group favorite",
        ["tag_Harem_LeadCharacterIdentity"] = "Harem",
        ["tag_Heiress_LeadCharacterIdentity"] = "Heiress",
        ["tag_Hiddenmaster_CharacterProfile"] = "Hidden master",
        ["tag_Highsociety_GeneralSettings"] = "High society",
        ["tag_Historicaldrama_Era"] = "Historical drama",
        ["tag_Housewife_LeadCharacterIdentity"] = "Housewife",
        ["tag_Infiniteworlds_GeneralSettings"] = "Infinite worlds",
        ["tag_Invinciblelegend_LeadCharacterIdentity"] = "Invincible legend",
        ["tag_Lawyer_LeadCharacterIdentity"] = "Lawyer",
        ["tag_Legacyawakened_CharacterProfile"] = "Legacy awakened",
        ["tag_Loveaftermarriage_Relationship"] = "Love after marriage",
        ["tag_Loveatfirstsight_Relationship"] = "Love at first sight",
        ["tag_Lovetriangle_Relationship"] = "Love triangle",
        ["tag_Luckybaby_CharacterProfile"] = "Lucky baby",
        ["tag_Martialartist_LeadCharacterIdentity"] = "Martial artist",
        ["tag_Martialarts_GeneralSettings"] = "Martial arts",
        ["tag_Masterchef_LeadCharacterIdentity"] = "Master chef",
        ["tag_Masterdescends_CharacterProfile"] = "Master descends",
        ["tag_Medicalexpert_LeadCharacterIdentity"] = "Medical expert",
        ["tag_Militarycommander_LeadCharacterIdentity"] = "Military commander",
        ["tag_Mindreading_CharacterProfile"] = "Mind reading",
        ["tag_Mistakenidentities_Relationship"] = "Mistaken identities",
        ["tag_Modernday_Era"] = "Modern day",
        ["tag_Multiplepersonalities_CharacterProfile"] = "Multiple personalities",
        ["tag_Mutualhealing_Relationship"] = "Mutual healing",
        ["tag_Officeworker_LeadCharacterIdentity"] = "Office worker",
        ["tag_Olderfemale_Relationship"] = "Older female",
        ["tag_Oldermale_Relationship"] = "Older male",
        ["tag_Ordinaryperson_LeadCharacterIdentity"] = "Ordinary person",
        ["tag_Powercouple_CharacterProfile"] = "Power couple",
        ["tag_Princess_LeadCharacterIdentity"] = "Princess",
        ["tag_Publicfigure_LeadCharacterIdentity"] = "Public figure",
        ["tag_Ragstoriches_GeneralSettings"] = "Rags to riches",
        ["tag_Reconciliation_Relationship"] = "Reconciliation",
        ["tag_Retroera_Era"] = "Retro era",
        ["tag_Royalcourt_GeneralSettings"] = "Royal court",
        ["tag_Rurallife_GeneralSettings"] = "Rural life",
        ["tag_Secondchance_CharacterProfile"] = "Second chance",
        ["tag_Secretcrushrevealed_Relationship"] = "Secret crush revealed",
        ["tag_Secretidentity_CharacterProfile"] = "Secret identity",
        ["tag_Secretpregnancy_Relationship"] = "Secret pregnancy",
        ["tag_Seniorromance_Relationship"] = "Senior romance",
        ["tag_Sismance_Relationship"] = "Sismance",
        ["tag_Student_LeadCharacterIdentity"] = "Student",
        ["tag_Supernatural_LeadCharacterIdentity"] = "Supernatural",
        ["tag_Supremeruler_LeadCharacterIdentity"] = "Supreme ruler",
        ["tag_Survival_GeneralSettings"] = "Survival",
        ["tag_Systemquests_GeneralSettings"] = "System quests",
        ["tag_Teacher_LeadCharacterIdentity"] = "Teacher",
        ["tag_Transmigration_CharacterProfile"] = "Transmigration",
        ["tag_Tycoon_LeadCharacterIdentity"] = "Tycoon",
        ["tag_Underdoghusband_LeadCharacterIdentity"] = "Underdog husband",
        ["tag_Urbanlife_GeneralSettings"] = "Urban life",
        ["tag_Vampire_GeneralSettings"] = "Vampire",
        ["tag_Wartime_Era"] = "Wartime",
        ["tag_Werewolf_GeneralSettings"] = "Werewolf",
        ["tag_Workplace_GeneralSettings"] = "Workplace",
        ["tag_Writer_LeadCharacterIdentity"] = "Writer",
        ["tag_Youth_GeneralSettings"] = "Youth",
        ["tag_alphaLuna_leadCharacterIdentity"] = "Alpha & Luna",
        ["tag_emperorMinister_relationship"] = "Emperor & minister",
        ["tag_fatherInLaw_relationship"] = "Father-in-law",
        ["tag_highRiskProfessions_leadCharacterIdentity"] = "High-risk professions",
        ["tag_masterServantLove_relationship"] = "Master-servant love",
        ["tag_motherInLaw_relationship"] = "Mother-in-law",
        ["tag_mythicPrehistoric_era"] = "Mythic & prehistoric",
        ["tag_postApocalyptic_generalSettings"] = "Post-apocalyptic",
        ["tag_sarcasticShrewd_characterProfile"] = "Sarcastic & shrewd",
        ["tag_sciFi_era"] = "Sci-fi",
        ["tag_sistersInLaw_relationship"] = "Sisters-in-law",
    };
}
