/*
 * Maps a country name, alias or code to a flag slug with one lookup in a static table that ignores
 * case. Resolve does the lookup on trimmed text. FromDriver chooses which driver field to feed it,
 * preferring the flair label over the country code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DalvaTra
{
    /// <summary>
    /// Normalizes country names and ISO codes to flag slugs. Values that are
    /// not recognized resolve to an empty string.
    /// </summary>
    public static class Nationalities
    {
        /// <summary>
        /// Each country appears both as a full name and as its own code, and both map to that code,
        /// so input that is already a code passes through unchanged. Regional and organisational
        /// slugs such as gb-eng or asean follow the same pattern. Alternate spellings and formal
        /// names, for example usa, czechia or viet nam, are added at the end as extra keys.
        /// unknown, global and none map to the empty string, the same as an unmatched value. Keys
        /// compare with OrdinalIgnoreCase, so UNITED KINGDOM matches, but accents are not folded:
        /// curacao without the cedilla does not match. Adding a key that already exists under this
        /// comparison makes the initializer throw when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, string> Countries = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) {
            {"afghanistan","af"}, {"af","af"}, {"aland islands","ax"}, {"ax","ax"}, {"albania","al"}, {"al","al"},
            {"algeria","dz"}, {"dz","dz"}, {"american samoa","as"}, {"as","as"}, {"andorra","ad"}, {"ad","ad"},
            {"angola","ao"}, {"ao","ao"}, {"anguilla","ai"}, {"ai","ai"}, {"antarctica","aq"}, {"aq","aq"},
            {"antigua and barbuda","ag"}, {"ag","ag"}, {"argentina","ar"}, {"ar","ar"}, {"armenia","am"}, {"am","am"},
            {"aruba","aw"}, {"aw","aw"}, {"ascension island","sh-ac"}, {"sh-ac","sh-ac"},
            {"association of southeast asian nations","asean"}, {"asean","asean"}, {"australia","au"}, {"au","au"},
            {"austria","at"}, {"at","at"}, {"azerbaijan","az"}, {"az","az"}, {"bahamas","bs"}, {"bs","bs"},
            {"bahrain","bh"}, {"bh","bh"}, {"bangladesh","bd"}, {"bd","bd"}, {"barbados","bb"}, {"bb","bb"},
            {"basque country","es-pv"}, {"es-pv","es-pv"}, {"belarus","by"}, {"by","by"}, {"belgium","be"}, {"be","be"},
            {"belize","bz"}, {"bz","bz"}, {"benin","bj"}, {"bj","bj"}, {"bermuda","bm"}, {"bm","bm"}, {"bhutan","bt"}, {"bt","bt"},
            {"bolivia","bo"}, {"bo","bo"}, {"bonaire, sint eustatius and saba","bq"}, {"bq","bq"},
            {"bosnia and herzegovina","ba"}, {"ba","ba"}, {"botswana","bw"}, {"bw","bw"}, {"bouvet island","bv"}, {"bv","bv"},
            {"brazil","br"}, {"br","br"}, {"british indian ocean territory","io"}, {"io","io"}, {"brunei darussalam","bn"}, {"bn","bn"},
            {"bulgaria","bg"}, {"bg","bg"}, {"burkina faso","bf"}, {"bf","bf"}, {"burundi","bi"}, {"bi","bi"}, {"cabo verde","cv"}, {"cv","cv"},
            {"cambodia","kh"}, {"kh","kh"}, {"cameroon","cm"}, {"cm","cm"}, {"canada","ca"}, {"ca","ca"}, {"canary islands","ic"}, {"ic","ic"},
            {"catalonia","es-ct"}, {"es-ct","es-ct"}, {"cayman islands","ky"}, {"ky","ky"}, {"central african republic","cf"}, {"cf","cf"},
            {"central european free trade agreement","cefta"}, {"cefta","cefta"}, {"chad","td"}, {"td","td"}, {"chile","cl"}, {"cl","cl"},
            {"china","cn"}, {"cn","cn"}, {"christmas island","cx"}, {"cx","cx"}, {"clipperton island","cp"}, {"cp","cp"},
            {"cocos (keeling) islands","cc"}, {"cc","cc"}, {"colombia","co"}, {"co","co"}, {"comoros","km"}, {"km","km"},
            {"cook islands","ck"}, {"ck","ck"}, {"costa rica","cr"}, {"cr","cr"}, {"croatia","hr"}, {"hr","hr"}, {"cuba","cu"}, {"cu","cu"},
            {"curaçao","cw"}, {"cw","cw"}, {"cyprus","cy"}, {"cy","cy"}, {"czech republic","cz"}, {"cz","cz"}, {"côte d'ivoire","ci"}, {"ci","ci"},
            {"democratic republic of the congo","cd"}, {"cd","cd"}, {"denmark","dk"}, {"dk","dk"}, {"diego garcia","dg"}, {"dg","dg"}, {"djibouti","dj"}, {"dj","dj"},
            {"dominica","dm"}, {"dm","dm"}, {"dominican republic","do"}, {"do","do"}, {"east african community","eac"}, {"eac","eac"},
            {"ecuador","ec"}, {"ec","ec"}, {"egypt","eg"}, {"eg","eg"}, {"el salvador","sv"}, {"sv","sv"}, {"england","gb-eng"}, {"gb-eng","gb-eng"},
            {"equatorial guinea","gq"}, {"gq","gq"}, {"eritrea","er"}, {"er","er"}, {"estonia","ee"}, {"ee","ee"}, {"eswatini","sz"}, {"sz","sz"},
            {"ethiopia","et"}, {"et","et"}, {"europe","eu"}, {"eu","eu"}, {"falkland islands","fk"}, {"fk","fk"}, {"faroe islands","fo"}, {"fo","fo"},
            {"federated states of micronesia","fm"}, {"fm","fm"}, {"fiji","fj"}, {"fj","fj"}, {"finland","fi"}, {"fi","fi"}, {"france","fr"}, {"fr","fr"},
            {"french guiana","gf"}, {"gf","gf"}, {"french polynesia","pf"}, {"pf","pf"}, {"french southern territories","tf"}, {"tf","tf"},
            {"gabon","ga"}, {"ga","ga"}, {"galicia","es-ga"}, {"es-ga","es-ga"}, {"gambia","gm"}, {"gm","gm"}, {"georgia","ge"}, {"ge","ge"},
            {"germany","de"}, {"de","de"}, {"ghana","gh"}, {"gh","gh"}, {"gibraltar","gi"}, {"gi","gi"}, {"greece","gr"}, {"gr","gr"},
            {"greenland","gl"}, {"gl","gl"}, {"grenada","gd"}, {"gd","gd"}, {"guadeloupe","gp"}, {"gp","gp"}, {"guam","gu"}, {"gu","gu"},
            {"guatemala","gt"}, {"gt","gt"}, {"guernsey","gg"}, {"gg","gg"}, {"guinea","gn"}, {"gn","gn"}, {"guinea-bissau","gw"}, {"gw","gw"},
            {"guyana","gy"}, {"gy","gy"}, {"haiti","ht"}, {"ht","ht"}, {"heard island and mcdonald islands","hm"}, {"hm","hm"},
            {"holy see","va"}, {"va","va"}, {"honduras","hn"}, {"hn","hn"}, {"hong kong","hk"}, {"hk","hk"}, {"hungary","hu"}, {"hu","hu"},
            {"iceland","is"}, {"is","is"}, {"india","in"}, {"in","in"}, {"indonesia","id"}, {"id","id"}, {"iran","ir"}, {"ir","ir"},
            {"iraq","iq"}, {"iq","iq"}, {"ireland","ie"}, {"ie","ie"}, {"isle of man","im"}, {"im","im"}, {"israel","il"}, {"il","il"},
            {"italy","it"}, {"it","it"}, {"jamaica","jm"}, {"jm","jm"}, {"japan","jp"}, {"jp","jp"}, {"jersey","je"}, {"je","je"},
            {"jordan","jo"}, {"jo","jo"}, {"kazakhstan","kz"}, {"kz","kz"}, {"kenya","ke"}, {"ke","ke"}, {"kiribati","ki"}, {"ki","ki"},
            {"kosovo","xk"}, {"xk","xk"}, {"kuwait","kw"}, {"kw","kw"}, {"kyrgyzstan","kg"}, {"kg","kg"}, {"laos","la"}, {"la","la"},
            {"latvia","lv"}, {"lv","lv"}, {"league of arab states","arab"}, {"arab","arab"}, {"lebanon","lb"}, {"lb","lb"},
            {"lesotho","ls"}, {"ls","ls"}, {"liberia","lr"}, {"lr","lr"}, {"libya","ly"}, {"ly","ly"}, {"liechtenstein","li"}, {"li","li"},
            {"lithuania","lt"}, {"lt","lt"}, {"luxembourg","lu"}, {"lu","lu"}, {"macau","mo"}, {"mo","mo"}, {"madagascar","mg"}, {"mg","mg"},
            {"malawi","mw"}, {"mw","mw"}, {"malaysia","my"}, {"my","my"}, {"maldives","mv"}, {"mv","mv"}, {"mali","ml"}, {"ml","ml"},
            {"malta","mt"}, {"mt","mt"}, {"marshall islands","mh"}, {"mh","mh"}, {"martinique","mq"}, {"mq","mq"}, {"mauritania","mr"}, {"mr","mr"},
            {"mauritius","mu"}, {"mu","mu"}, {"mayotte","yt"}, {"yt","yt"}, {"mexico","mx"}, {"mx","mx"}, {"moldova","md"}, {"md","md"},
            {"monaco","mc"}, {"mc","mc"}, {"mongolia","mn"}, {"mn","mn"}, {"montenegro","me"}, {"me","me"}, {"montserrat","ms"}, {"ms","ms"},
            {"morocco","ma"}, {"ma","ma"}, {"mozambique","mz"}, {"mz","mz"}, {"myanmar","mm"}, {"mm","mm"}, {"namibia","na"}, {"na","na"},
            {"nauru","nr"}, {"nr","nr"}, {"nepal","np"}, {"np","np"}, {"netherlands","nl"}, {"nl","nl"}, {"new caledonia","nc"}, {"nc","nc"},
            {"new zealand","nz"}, {"nz","nz"}, {"nicaragua","ni"}, {"ni","ni"}, {"niger","ne"}, {"ne","ne"}, {"nigeria","ng"}, {"ng","ng"},
            {"niue","nu"}, {"nu","nu"}, {"norfolk island","nf"}, {"nf","nf"}, {"north korea","kp"}, {"kp","kp"},
            {"north macedonia","mk"}, {"mk","mk"}, {"northern ireland","gb-nir"}, {"gb-nir","gb-nir"},
            {"northern mariana islands","mp"}, {"mp","mp"}, {"norway","no"}, {"no","no"}, {"oman","om"}, {"om","om"},
            {"pacific community","pc"}, {"pc","pc"}, {"pakistan","pk"}, {"pk","pk"}, {"palau","pw"}, {"pw","pw"}, {"panama","pa"}, {"pa","pa"},
            {"papua new guinea","pg"}, {"pg","pg"}, {"paraguay","py"}, {"py","py"}, {"peru","pe"}, {"pe","pe"}, {"philippines","ph"}, {"ph","ph"},
            {"pitcairn","pn"}, {"pn","pn"}, {"poland","pl"}, {"pl","pl"}, {"portugal","pt"}, {"pt","pt"}, {"puerto rico","pr"}, {"pr","pr"},
            {"qatar","qa"}, {"qa","qa"}, {"republic of the congo","cg"}, {"cg","cg"}, {"romania","ro"}, {"ro","ro"}, {"russia","ru"}, {"ru","ru"},
            {"rwanda","rw"}, {"rw","rw"}, {"réunion","re"}, {"re","re"}, {"saint barthélemy","bl"}, {"bl","bl"}, {"saint helena","sh-hl"}, {"sh-hl","sh-hl"},
            {"saint helena, ascension and tristan da cunha","sh"}, {"sh","sh"}, {"saint kitts and nevis","kn"}, {"kn","kn"}, {"saint lucia","lc"}, {"lc","lc"},
            {"saint martin","mf"}, {"mf","mf"}, {"saint pierre and miquelon","pm"}, {"pm","pm"}, {"saint vincent and the grenadines","vc"}, {"vc","vc"},
            {"samoa","ws"}, {"ws","ws"}, {"san marino","sm"}, {"sm","sm"}, {"sao tome and principe","st"}, {"st","st"}, {"saudi arabia","sa"}, {"sa","sa"},
            {"scotland","gb-sct"}, {"gb-sct","gb-sct"}, {"senegal","sn"}, {"sn","sn"}, {"serbia","rs"}, {"rs","rs"}, {"seychelles","sc"}, {"sc","sc"},
            {"sierra leone","sl"}, {"sl","sl"}, {"singapore","sg"}, {"sg","sg"}, {"sint maarten","sx"}, {"sx","sx"}, {"slovakia","sk"}, {"sk","sk"},
            {"slovenia","si"}, {"si","si"}, {"solomon islands","sb"}, {"sb","sb"}, {"somalia","so"}, {"so","so"}, {"south africa","za"}, {"za","za"},
            {"south georgia and the south sandwich islands","gs"}, {"gs","gs"}, {"south korea","kr"}, {"kr","kr"}, {"south sudan","ss"}, {"ss","ss"},
            {"spain","es"}, {"es","es"}, {"sri lanka","lk"}, {"lk","lk"}, {"state of palestine","ps"}, {"ps","ps"}, {"sudan","sd"}, {"sd","sd"},
            {"suriname","sr"}, {"sr","sr"}, {"svalbard and jan mayen","sj"}, {"sj","sj"}, {"sweden","se"}, {"se","se"}, {"switzerland","ch"}, {"ch","ch"},
            {"syria","sy"}, {"sy","sy"}, {"taiwan","tw"}, {"tw","tw"}, {"tajikistan","tj"}, {"tj","tj"}, {"tanzania","tz"}, {"tz","tz"},
            {"thailand","th"}, {"th","th"}, {"timor-leste","tl"}, {"tl","tl"}, {"togo","tg"}, {"tg","tg"}, {"tokelau","tk"}, {"tk","tk"},
            {"tonga","to"}, {"to","to"}, {"trinidad and tobago","tt"}, {"tt","tt"}, {"tristan da cunha","sh-ta"}, {"sh-ta","sh-ta"},
            {"tunisia","tn"}, {"tn","tn"}, {"turkmenistan","tm"}, {"tm","tm"}, {"turks and caicos islands","tc"}, {"tc","tc"}, {"tuvalu","tv"}, {"tv","tv"},
            {"türkiye","tr"}, {"tr","tr"}, {"uganda","ug"}, {"ug","ug"}, {"ukraine","ua"}, {"ua","ua"}, {"united arab emirates","ae"}, {"ae","ae"},
            {"united kingdom","gb"}, {"gb","gb"}, {"united nations","un"}, {"un","un"}, {"united states minor outlying islands","um"}, {"um","um"},
            {"united states of america","us"}, {"us","us"}, {"unknown","" }, {"xx","xx"}, {"uruguay","uy"}, {"uy","uy"}, {"uzbekistan","uz"}, {"uz","uz"},
            {"vanuatu","vu"}, {"vu","vu"}, {"venezuela","ve"}, {"ve","ve"}, {"vietnam","vn"}, {"vn","vn"}, {"virgin islands (british)","vg"}, {"vg","vg"},
            {"virgin islands (u.s.)","vi"}, {"vi","vi"}, {"wales","gb-wls"}, {"gb-wls","gb-wls"}, {"wallis and futuna","wf"}, {"wf","wf"},
            {"western sahara","eh"}, {"eh","eh"}, {"yemen","ye"}, {"ye","ye"}, {"zambia","zm"}, {"zm","zm"}, {"zimbabwe","zw"}, {"zw","zw"},
            {"czechia","cz"}, {"turkey","tr"}, {"usa","us"}, {"united states","us"}, {"uk","gb"},
            {"republic of korea","kr"}, {"korea, republic of","kr"}, {"russian federation","ru"}, {"iran, islamic republic of","ir"},
            {"viet nam","vn"}, {"bolivia, plurinational state of","bo"}, {"venezuela, bolivarian republic of","ve"},
            {"tanzania, united republic of","tz"}, {"moldova, republic of","md"}, {"syrian arab republic","sy"}, {"lao peoples democratic republic","la"},
            {"ivory coast","ci"}, {"global","" }, {"none","" } };

        /// <summary>
        /// Only leading and trailing whitespace is removed, so inner spacing and punctuation must
        /// match a key exactly. For example, lao people's democratic republic with an apostrophe
        /// does not match the table's key and returns empty. Null also returns empty instead of
        /// throwing. Example: " Germany " trims to Germany, matches germany and returns de, while
        /// XX returns xx.
        /// </summary>
        public static string Resolve(string value) => value != null && Countries.TryGetValue(value.Trim(), out var m) ? m : "";
        /// <summary>
        /// Falls back to CountryCode only when FlairName is null, empty or whitespace. A flair
        /// label that is present but not in the table, or one such as Global that maps to empty,
        /// returns empty without checking CountryCode. Example: a blank FlairName with CountryCode
        /// US gives us.
        /// </summary>
        public static string FromDriver(object driver)
        {
            // Convert.ToString with the invariant culture turns a non-string telemetry value into
            // text before the whitespace test.
            var label = Convert.ToString(Telemetry.Get(driver, "FlairName"), CultureInfo.InvariantCulture);
            return Resolve(string.IsNullOrWhiteSpace(label) ? Convert.ToString(Telemetry.Get(driver, "CountryCode"), CultureInfo.InvariantCulture) : label);
        }
    }
}
