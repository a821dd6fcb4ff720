// Moteur poker natif « pokerengine » (API v1) : évaluation 5 à 7 cartes, équité (énumération
// exhaustive ou Monte-Carlo), ranges, outs, cotes et EV. Lié par NativePokerEngine.cs (cdecl, UTF-8).
// Aucun état partagé modifiable : seul le dernier message d'erreur est conservé, par thread.

#include <algorithm>
#include <charconv>
#include <cmath>
#include <cstdint>
#include <cctype>
#include <cstring>
#include <exception>
#include <string>
#include <vector>
#if defined(_MSC_VER)
#include <intrin.h>
#endif

#if defined(_WIN32)
#define PE_API extern "C" __declspec(dllexport)
#define PE_CALL __cdecl
#else
#define PE_API extern "C" __attribute__((visibility("default")))
#define PE_CALL
#endif

struct PeHandValue
{
    uint32_t value;
    int32_t category;
    char description[64];
};

struct PeEquityResult
{
    int32_t players;
    int32_t method;
    uint64_t trials;
    double equity[10], win[10], tie[10], std_error[10];
};

static_assert(sizeof(PeHandValue) == 72, "PeHandValue : 72 octets");
static_assert(sizeof(PeEquityResult) == 336, "PeEquityResult : 336 octets");

namespace {

// Codes de retour (0 = succès).
enum Code { BadCard = 1, Duplicate = 2, BadRange = 3, EmptyRange = 4, BadBoard = 5, BadPlayers = 6,
            BadArgument = 7, NoDeal = 8, Internal = 9 };

struct Failure
{
    int code;
    std::string message;
};

thread_local std::string last_error;

[[noreturn]] void fail(int code, std::string message) { throw Failure{code, std::move(message)}; }

// Une carte = un bit du masque 64 bits : couleur*16 + rang (rang 0..12 = 2..A, couleur c d h s).
using Mask = uint64_t;
constexpr const char* RankChars = "23456789TJQKA";
constexpr const char* SuitChars = "cdhs";

inline Mask bit(int rank, int suit) { return Mask(1) << (suit * 16 + rank); }
#if defined(_MSC_VER)
inline int popcount(uint32_t x) { return int(__popcnt(x)); }
inline int top(uint32_t x) { unsigned long i; return _BitScanReverse(&i, x) ? int(i) : -1; }
#else
inline int popcount(uint32_t x) { return __builtin_popcount(x); }
inline int top(uint32_t x) { return x ? 31 - __builtin_clz(x) : -1; }
#endif

int rank_of(char c)
{
    if (c >= 'a' && c <= 'z') c = char(c - 'a' + 'A');
    const char* p = std::strchr(RankChars, c);
    return c && p ? int(p - RankChars) : -1;
}

int suit_of(char c)
{
    if (c >= 'A' && c <= 'Z') c = char(c - 'A' + 'a');
    const char* p = std::strchr(SuitChars, c);
    return c && p ? int(p - SuitChars) : -1;
}

std::string card_text(Mask m)
{
    for (int s = 0; s < 4; ++s)
        for (int r = 0; r < 13; ++r)
            if (m & bit(r, s)) return std::string{RankChars[r], SuitChars[s]};
    return "??";
}

// Cartes « Ah Ks », « AhKs », virgules, crochets ou guillemets ; « 10 » vaut « T ».
std::vector<Mask> parse_cards(const char* text)
{
    std::vector<Mask> cards;
    std::string s;
    for (const char* p = text ? text : ""; *p; ++p)
        if (!std::strchr(" \t\r\n,[]\"", *p)) s += *p;
    for (size_t i = 0; i < s.size();)
    {
        size_t start = i;
        int r;
        if (s[i] == '1' && i + 1 < s.size() && s[i + 1] == '0') { r = 8; i += 2; }
        else r = rank_of(s[i++]);
        int su = i < s.size() ? suit_of(s[i]) : -1;
        if (r < 0 || su < 0)
            fail(BadCard, "Carte invalide : « " + s.substr(start, std::min(i + 1, s.size()) - start) + " »");
        ++i;
        Mask m = bit(r, su);
        for (Mask c : cards)
            if (c == m) fail(Duplicate, "Carte en double : " + card_text(m));
        cards.push_back(m);
    }
    return cards;
}

// ---------------------------------------------------------------------------------------------
// Évaluation : valeur = catégorie << 20 | cinq rangs décisifs (4 bits chacun, du plus fort au plus
// faible). Une valeur plus haute bat une plus basse ; deux valeurs égales partagent.

inline int straight_top(uint32_t ranks)
{
    uint32_t m = (ranks << 1) | ((ranks >> 12) & 1);  // l'as compte aussi sous le 2
    uint32_t s = m & (m << 1) & (m << 2) & (m << 3) & (m << 4);
    return s ? top(s) - 1 : -1;
}

inline uint32_t kickers(uint32_t ranks, int n, int shift)
{
    uint32_t v = 0;
    for (int i = 0; i < n && ranks; ++i)
    {
        int r = top(ranks);
        ranks &= ~(1u << r);
        v |= uint32_t(r) << (shift - 4 * i);
    }
    return v;
}

uint32_t evaluate(Mask m)
{
    uint32_t c = uint32_t(m) & 0x1FFF, d = uint32_t(m >> 16) & 0x1FFF;
    uint32_t h = uint32_t(m >> 32) & 0x1FFF, s = uint32_t(m >> 48) & 0x1FFF;
    uint32_t ranks = c | d | h | s;

    uint32_t flush = popcount(c) >= 5 ? c : popcount(d) >= 5 ? d : popcount(h) >= 5 ? h : popcount(s) >= 5 ? s : 0;
    if (flush)
    {
        int st = straight_top(flush);
        if (st >= 0) return 8u << 20 | uint32_t(st) << 16;
    }

    // Nombre d'exemplaires de chaque rang, additionné bit à bit (un, deux, quatre).
    uint32_t one = c ^ d, two = c & d;
    uint32_t carry = one & h;
    one ^= h;
    two |= carry;
    carry = one & s;
    one ^= s;
    uint32_t quads = two & carry;
    two ^= carry;
    uint32_t trips = one & two, pairs = two & ~one;

    if (quads)
    {
        int q = top(quads);
        return 7u << 20 | uint32_t(q) << 16 | kickers(ranks & ~(1u << q), 1, 12);
    }
    if (trips)
    {
        int t = top(trips);
        uint32_t rest = pairs | (trips & ~(1u << t));
        if (rest) return 6u << 20 | uint32_t(t) << 16 | uint32_t(top(rest)) << 12;
    }
    if (flush) return 5u << 20 | kickers(flush, 5, 16);
    int st = straight_top(ranks);
    if (st >= 0) return 4u << 20 | uint32_t(st) << 16;
    if (trips)
    {
        int t = top(trips);
        return 3u << 20 | uint32_t(t) << 16 | kickers(ranks & ~(1u << t), 2, 12);
    }
    if (popcount(pairs) >= 2)
    {
        int p1 = top(pairs), p2 = top(pairs & ~(1u << p1));
        return 2u << 20 | uint32_t(p1) << 16 | uint32_t(p2) << 12 | kickers(ranks & ~(1u << p1) & ~(1u << p2), 1, 8);
    }
    if (pairs)
    {
        int p = top(pairs);
        return 1u << 20 | uint32_t(p) << 16 | kickers(ranks & ~(1u << p), 3, 12);
    }
    return kickers(ranks, 5, 16);
}

const char* const One[] = {"deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "valet", "dame", "roi", "as"};
const char* const Many[] = {"deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix", "valets", "dames", "rois", "as"};

std::string of(int r) { return r == 12 ? std::string("d'as") : std::string("de ") + Many[r]; }

std::string describe(uint32_t v)
{
    int r1 = (v >> 16) & 15, r2 = (v >> 12) & 15;
    switch (v >> 20)
    {
    case 0: return std::string("hauteur ") + One[r1];
    case 1: return "paire " + of(r1);
    case 2: return std::string("double paire ") + Many[r1] + " et " + Many[r2];
    case 3: return "brelan " + of(r1);
    case 4: return std::string("quinte hauteur ") + One[r1];
    case 5: return std::string("couleur hauteur ") + One[r1];
    case 6: return std::string("full aux ") + Many[r1] + " par les " + Many[r2];
    case 7: return "carré " + of(r1);
    default: return r1 == 12 ? std::string("quinte flush royale") : std::string("quinte flush hauteur ") + One[r1];
    }
}

// Copie NUL-terminée dans n octets sans couper un caractère UTF-8.
void copy_utf8(const std::string& s, char* out, size_t n)
{
    size_t len = std::min(s.size(), n - 1);
    while (len > 0 && len < s.size() && (static_cast<unsigned char>(s[len]) & 0xC0) == 0x80) --len;
    std::memcpy(out, s.data(), len);
    out[len] = '\0';
}

// ---------------------------------------------------------------------------------------------
// Ranges : « random », main exacte « AhKd », classes « AA », « AKs », « T9o », listes à virgules
// avec « + », intervalles « A2s-A5s » / « 22-99 » et poids « AJo:0.5 ». « AK » seul vaut « AKo »,
// comme HandClasses.

struct Combo
{
    Mask cards;
    double weight;
};

struct HandClass
{
    int hi, lo;
    char kind;  // 'p' paire, 's' assorties, 'o' dépareillées
};

std::string trim(const std::string& s)
{
    size_t a = s.find_first_not_of(" \t\r\n"), b = s.find_last_not_of(" \t\r\n");
    return a == std::string::npos ? std::string() : s.substr(a, b - a + 1);
}

[[noreturn]] void bad_range(const std::string& token)
{
    fail(BadRange, "Range invalide : « " + token + " »");
}

HandClass parse_class(const std::string& t, const std::string& token)
{
    if (t.size() < 2 || t.size() > 3) bad_range(token);
    int a = rank_of(t[0]), b = rank_of(t[1]);
    if (a < 0 || b < 0) bad_range(token);
    if (a == b)
    {
        if (t.size() != 2) bad_range(token);
        return {a, a, 'p'};
    }
    char kind = t.size() == 2 ? 'o' : char(t[2] | 0x20);
    if (kind != 's' && kind != 'o') bad_range(token);
    return {std::max(a, b), std::min(a, b), kind};
}

void add_class(double* w, HandClass k, double weight)
{
    for (int s1 = 0; s1 < 4; ++s1)
        for (int s2 = 0; s2 < 4; ++s2)
        {
            if (k.kind == 'p' ? s2 <= s1 : k.kind == 's' ? s2 != s1 : s2 == s1) continue;
            int i = k.hi * 4 + s1, j = k.lo * 4 + s2;
            double& slot = w[std::min(i, j) * 52 + std::max(i, j)];
            slot = std::max(slot, weight);
        }
}

// Combos de la range, sans celles qui touchent une carte connue.
std::vector<Combo> parse_range(const char* spec, Mask known)
{
    std::vector<double> w(52 * 52, 0.0);
    std::string all = trim(spec ? spec : "");
    std::string lower = all;
    for (char& c : lower) c = char(std::tolower(static_cast<unsigned char>(c)));
    if (all.empty()) fail(BadRange, "Range vide");

    if (lower == "random")
    {
        for (int i = 0; i < 52; ++i)
            for (int j = i + 1; j < 52; ++j) w[i * 52 + j] = 1.0;
    }
    else
    {
        size_t start = 0;
        while (start <= all.size())
        {
            size_t comma = all.find(',', start);
            if (comma == std::string::npos) comma = all.size();
            std::string token = trim(all.substr(start, comma - start));
            start = comma + 1;
            if (token.empty()) continue;

            double weight = 1.0;
            std::string t = token;
            size_t colon = t.find(':');
            if (colon != std::string::npos)
            {
                std::string num = trim(t.substr(colon + 1));
                auto res = std::from_chars(num.data(), num.data() + num.size(), weight);
                if (num.empty() || res.ec != std::errc() || res.ptr != num.data() + num.size() || !(weight >= 0) || !std::isfinite(weight))
                    bad_range(token);
                t = trim(t.substr(0, colon));
            }
            for (size_t p; (p = t.find("10")) != std::string::npos;) t.replace(p, 2, "T");
            t.erase(std::remove_if(t.begin(), t.end(), [](char c) { return c == ' ' || c == '\t'; }), t.end());

            if (t.size() == 4 && suit_of(t[1]) >= 0)
            {
                auto cards = parse_cards(t.c_str());
                int i = 0, j = 0;
                for (int x = 0; x < 52; ++x)
                {
                    if (cards[0] == bit(x / 4, x % 4)) i = x;
                    if (cards[1] == bit(x / 4, x % 4)) j = x;
                }
                double& slot = w[std::min(i, j) * 52 + std::max(i, j)];
                slot = std::max(slot, weight);
            }
            else if (size_t dash = t.find('-'); dash != std::string::npos)
            {
                HandClass a = parse_class(t.substr(0, dash), token), b = parse_class(t.substr(dash + 1), token);
                if ((a.kind == 'p') != (b.kind == 'p')) bad_range(token);
                if (a.kind == 'p')
                    for (int r = std::min(a.hi, b.hi); r <= std::max(a.hi, b.hi); ++r) add_class(w.data(), {r, r, 'p'}, weight);
                else if (a.hi == b.hi)
                    for (int r = std::min(a.lo, b.lo); r <= std::max(a.lo, b.lo); ++r) add_class(w.data(), {a.hi, r, a.kind}, weight);
                else
                {
                    int gap = a.hi - a.lo;
                    for (int r = std::min(a.hi, b.hi); r <= std::max(a.hi, b.hi); ++r)
                    {
                        if (r - gap < 0) bad_range(token);
                        add_class(w.data(), {r, r - gap, a.kind}, weight);
                    }
                }
            }
            else if (!t.empty() && t.back() == '+')
            {
                HandClass k = parse_class(t.substr(0, t.size() - 1), token);
                if (k.kind == 'p')
                    for (int r = k.hi; r < 13; ++r) add_class(w.data(), {r, r, 'p'}, weight);
                else
                    for (int r = k.lo; r < k.hi; ++r) add_class(w.data(), {k.hi, r, k.kind}, weight);
            }
            else add_class(w.data(), parse_class(t, token), weight);
        }
    }

    std::vector<Combo> combos;
    for (int i = 0; i < 52; ++i)
        for (int j = i + 1; j < 52; ++j)
        {
            if (w[i * 52 + j] <= 0) continue;
            Mask m = bit(i / 4, i % 4) | bit(j / 4, j % 4);
            if (!(m & known)) combos.push_back({m, w[i * 52 + j]});
        }
    return combos;
}

// ---------------------------------------------------------------------------------------------
// Équité.

struct Rng  // xoshiro256**, amorcé par splitmix64 (la graine 0 convient)
{
    uint64_t s[4];
    explicit Rng(uint64_t seed)
    {
        for (auto& x : s)
        {
            uint64_t z = (seed += 0x9E3779B97F4A7C15ull);
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ull;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBull;
            x = z ^ (z >> 31);
        }
    }
    static uint64_t rotl(uint64_t x, int k) { return (x << k) | (x >> (64 - k)); }
    uint64_t next()
    {
        uint64_t result = rotl(s[1] * 5, 7) * 9, t = s[1] << 17;
        s[2] ^= s[0]; s[3] ^= s[1]; s[1] ^= s[2]; s[0] ^= s[3]; s[2] ^= t; s[3] = rotl(s[3], 45);
        return result;
    }
    uint32_t below(uint32_t n) { return uint32_t(((next() >> 32) * n) >> 32); }
    double unit() { return double(next() >> 11) * 0x1.0p-53; }
};

struct Player
{
    std::vector<Combo> combos;
    std::vector<double> cumulative;  // vide si tous les poids sont égaux
    double total = 0;

    const Combo& draw(Rng& rng) const
    {
        if (cumulative.empty()) return combos[rng.below(uint32_t(combos.size()))];
        size_t i = std::upper_bound(cumulative.begin(), cumulative.end(), rng.unit() * total) - cumulative.begin();
        return combos[std::min(i, combos.size() - 1)];
    }
};

struct Tally
{
    int n;
    double win[10] = {}, tie[10] = {}, share[10] = {}, square[10] = {}, total = 0;

    // Une donne : le meilleur gagne seul, sinon les ex aequo partagent.
    void showdown(const Mask* hands, Mask board, double weight)
    {
        uint32_t value[10], best = 0;
        int count = 0;
        for (int i = 0; i < n; ++i)
        {
            value[i] = evaluate(hands[i] | board);
            if (value[i] > best) { best = value[i]; count = 1; }
            else if (value[i] == best) ++count;
        }
        double part = 1.0 / count;
        for (int i = 0; i < n; ++i)
            if (value[i] == best)
            {
                (count == 1 ? win : tie)[i] += weight;
                share[i] += weight * part;
                square[i] += weight * part * part;
            }
        total += weight;
    }
};

double binomial(int n, int k)
{
    if (k < 0 || k > n) return 0;
    double r = 1;
    for (int i = 1; i <= k; ++i) r = r * (n - k + i) / i;
    return r;
}

// Parcourt les attributions de combos compatibles (joueurs dans l'ordre `order`).
template <class F>
bool assignments(const std::vector<Player>& players, const std::vector<int>& order, size_t depth, Mask used,
                 Mask* hands, double weight, uint64_t& budget, F&& visit)
{
    if (depth == order.size()) return visit(used, weight);
    const Player& p = players[order[depth]];
    for (const Combo& c : p.combos)
    {
        if (budget == 0) return false;
        --budget;
        if (c.cards & used) continue;
        hands[order[depth]] = c.cards;
        if (!assignments(players, order, depth + 1, used | c.cards, hands, weight * c.weight, budget, visit)) return false;
    }
    return true;
}

void boards(const std::vector<Mask>& deck, size_t from, int need, Mask board, Mask used, const Mask* hands,
            double weight, Tally& tally, uint64_t& trials)
{
    if (need == 0)
    {
        tally.showdown(hands, board, weight);
        ++trials;
        return;
    }
    for (size_t i = from; i + need <= deck.size(); ++i)
        if (!(deck[i] & used)) boards(deck, i + 1, need - 1, board | deck[i], used, hands, weight, tally, trials);
}

void equity(const char* const* specs, int n, const char* board_text, const char* dead_text, uint64_t iterations,
            uint64_t seed, PeEquityResult* out)
{
    if (!out) fail(BadArgument, "Résultat manquant");
    if (n < 2 || n > 10) fail(BadPlayers, "Nombre de joueurs invalide : " + std::to_string(n) + " (de 2 à 10)");
    if (!specs) fail(BadArgument, "Mains des joueurs manquantes");
    if (iterations == 0) fail(BadArgument, "Nombre d'itérations nul");

    auto board_cards = parse_cards(board_text);
    auto dead_cards = parse_cards(dead_text);
    size_t k = board_cards.size();
    if (k != 0 && k != 3 && k != 4 && k != 5)
        fail(BadBoard, "Board invalide : " + std::to_string(k) + " carte(s) (0, 3, 4 ou 5 attendues)");
    Mask board = 0, known = 0;
    for (Mask c : board_cards) board |= c;
    known = board;
    for (Mask c : dead_cards)
    {
        if (c & known) fail(Duplicate, "Carte en double : " + card_text(c));
        known |= c;
    }

    std::vector<Player> players(n);
    for (int i = 0; i < n; ++i)
    {
        if (!specs[i]) fail(BadRange, "Range du joueur " + std::to_string(i + 1) + " manquante");
        auto all = parse_range(specs[i], 0);
        Player& p = players[i];
        for (const Combo& c : all)
            if (!(c.cards & known)) p.combos.push_back(c);
        if (p.combos.empty())
        {
            if (all.size() == 1) fail(Duplicate, "Carte en double : la main du joueur " + std::to_string(i + 1) + " touche le board ou les cartes mortes");
            fail(EmptyRange, "La range du joueur " + std::to_string(i + 1) + " ne contient aucune main compatible avec les cartes connues");
        }
        bool equal = true;
        for (const Combo& c : p.combos)
        {
            p.total += c.weight;
            p.cumulative.push_back(p.total);
            equal = equal && c.weight == p.combos[0].weight;
        }
        if (equal) p.cumulative.clear();
    }

    for (int i = 0; i < n; ++i)
        for (int j = i + 1; j < n; ++j)
            if (players[i].combos.size() == 1 && players[j].combos.size() == 1 && (players[i].combos[0].cards & players[j].combos[0].cards))
                fail(Duplicate, "Carte en double : " + card_text(players[i].combos[0].cards & players[j].combos[0].cards));

    std::vector<Mask> deck;
    for (int s = 0; s < 4; ++s)
        for (int r = 0; r < 13; ++r)
            if (!(bit(r, s) & known)) deck.push_back(bit(r, s));
    int need = int(5 - k);
    if (int(deck.size()) - 2 * n < need) fail(BadArgument, "Pas assez de cartes dans le paquet pour finir le board");

    // Énumération exhaustive si toutes les issues tiennent dans `iterations`.
    std::vector<int> order(n);
    for (int i = 0; i < n; ++i) order[i] = i;
    std::stable_sort(order.begin(), order.end(), [&](int a, int b) { return players[a].combos.size() < players[b].combos.size(); });
    double per_deal = binomial(int(deck.size()) - 2 * n, need);
    Mask hands[10] = {};
    Tally tally{n};
    uint64_t trials = 0;
    bool exact = false;
    if (per_deal >= 1 && per_deal <= double(iterations))
    {
        uint64_t cap = uint64_t(double(iterations) / per_deal), deals = 0, budget = 20'000'000;
        bool complete = assignments(players, order, 0, known, hands, 1.0, budget,
                                    [&](Mask, double) { return ++deals <= cap; });
        if (complete && deals == 0) fail(NoDeal, "Aucune distribution possible : les mains des joueurs se chevauchent");
        if (complete)
        {
            exact = true;
            budget = UINT64_MAX;
            assignments(players, order, 0, known, hands, 1.0, budget, [&](Mask used, double weight) {
                boards(deck, 0, need, board, used, hands, weight, tally, trials);
                return true;
            });
        }
    }
    if (!exact)
    {
        // Une main « random » (toutes les combos du paquet, poids égaux) se tire carte par carte après
        // les autres : le nombre de ses combos compatibles ne dépend pas des mains déjà tirées.
        bool any[10];
        for (int i = 0; i < n; ++i)
            any[i] = players[i].cumulative.empty() && players[i].combos.size() == deck.size() * (deck.size() - 1) / 2;
        Rng rng(seed);
        auto deal = [&](Mask& used) {
            for (;;)
            {
                Mask c = deck[rng.below(uint32_t(deck.size()))];
                if (!(c & used)) { used |= c; return c; }
            }
        };
        uint64_t misses = 0;
        while (trials < iterations)
        {
            Mask used = known;
            bool ok = true;
            for (int i = 0; i < n && ok; ++i)
            {
                if (any[i]) continue;
                const Combo& c = players[i].draw(rng);
                ok = !(c.cards & used);
                used |= c.cards;
                hands[i] = c.cards;
            }
            if (!ok)
            {
                if (++misses > 1'000'000) fail(NoDeal, "Aucune distribution possible : les mains des joueurs se chevauchent");
                continue;
            }
            misses = 0;
            for (int i = 0; i < n; ++i)
                if (any[i]) hands[i] = deal(used) | deal(used);
            Mask b = board;
            for (int d = 0; d < need; ++d) b |= deal(used);
            tally.showdown(hands, b, 1.0);
            ++trials;
        }
    }

    std::memset(out, 0, sizeof(*out));
    out->players = n;
    out->method = exact ? 1 : 2;
    out->trials = trials;
    for (int i = 0; i < n; ++i)
    {
        out->win[i] = tally.win[i] / tally.total;
        out->tie[i] = tally.tie[i] / tally.total;
        out->equity[i] = tally.share[i] / tally.total;
        if (!exact && trials > 1)
        {
            double mean = out->equity[i], variance = (tally.square[i] / tally.total - mean * mean) * trials / (trials - 1);
            out->std_error[i] = std::sqrt(std::max(0.0, variance) / trials);
        }
    }
}

std::vector<Mask> exact_hand(const char* text, const char* who)
{
    auto cards = parse_cards(text);
    if (cards.size() != 2) fail(BadArgument, std::string("Main ") + who + " invalide : deux cartes attendues");
    return cards;
}

void outs(const char* hero_text, const char* villain_text, const char* board_text, int* count, char* buf, int len)
{
    auto hero = exact_hand(hero_text, "du joueur");
    auto villain = exact_hand(villain_text, "adverse");
    auto board_cards = parse_cards(board_text);
    if (board_cards.size() != 3 && board_cards.size() != 4)
        fail(BadBoard, "Board invalide : " + std::to_string(board_cards.size()) + " carte(s) (3 ou 4 attendues)");
    Mask used = 0;
    std::vector<Mask> all = hero;
    all.insert(all.end(), villain.begin(), villain.end());
    all.insert(all.end(), board_cards.begin(), board_cards.end());
    for (Mask c : all)
    {
        if (c & used) fail(Duplicate, "Carte en double : " + card_text(c));
        used |= c;
    }
    Mask h = hero[0] | hero[1], v = villain[0] | villain[1], board = used & ~h & ~v;

    std::string text;
    int n = 0;
    for (int r = 12; r >= 0; --r)
        for (int s = 0; s < 4; ++s)
        {
            Mask c = bit(r, s);
            if (c & used || evaluate(h | board | c) <= evaluate(v | board | c)) continue;
            std::string next = text.empty() ? card_text(c) : text + " " + card_text(c);
            if (buf && len > 0 && next.size() >= size_t(len)) continue;  // ne tient plus dans le tampon
            text = next;
            ++n;
        }
    if (count) *count = n;
    if (buf && len > 0) copy_utf8(text, buf, size_t(len));
}

template <class F>
int guarded(F&& body)
{
    try
    {
        body();
        return 0;
    }
    catch (const Failure& f)
    {
        last_error = f.message;
        return f.code;
    }
    catch (const std::exception& e)
    {
        last_error = std::string("Erreur interne du moteur : ") + e.what();
        return Internal;
    }
    catch (...)
    {
        last_error = "Erreur interne du moteur";
        return Internal;
    }
}

}  // namespace

PE_API int PE_CALL pe_api_version() { return 1; }

PE_API const char* PE_CALL pe_engine_version() { return "pokerengine 1.0 (C++17, évaluateur à masques de bits)"; }

PE_API const char* PE_CALL pe_last_error() { return last_error.c_str(); }

PE_API int PE_CALL pe_evaluate(const char* cards, PeHandValue* result)
{
    return guarded([&] {
        if (!result) fail(BadArgument, "Résultat manquant");
        auto list = parse_cards(cards);
        if (list.size() < 5 || list.size() > 7)
            fail(BadArgument, "Nombre de cartes invalide : " + std::to_string(list.size()) + " (de 5 à 7 attendues)");
        Mask m = 0;
        for (Mask c : list) m |= c;
        uint32_t v = evaluate(m);
        result->value = v;
        result->category = int32_t(v >> 20);
        copy_utf8(describe(v), result->description, sizeof(result->description));
    });
}

PE_API int PE_CALL pe_equity(const char* const* specs, int n, const char* board, const char* dead, uint64_t iterations,
                             uint64_t seed, PeEquityResult* result)
{
    return guarded([&] { equity(specs, n, board, dead, iterations, seed, result); });
}

PE_API int PE_CALL pe_range_combos(const char* range, const char* blocked, int* combos, double* weight)
{
    return guarded([&] {
        Mask known = 0;
        for (Mask c : parse_cards(blocked)) known |= c;
        auto list = parse_range(range, known);
        double total = 0;
        for (const Combo& c : list) total += c.weight;
        if (combos) *combos = int(list.size());
        if (weight) *weight = total;
    });
}

PE_API int PE_CALL pe_outs(const char* hero, const char* villain, const char* board, int* count, char* buf, int len)
{
    return guarded([&] { outs(hero, villain, board, count, buf, len); });
}

PE_API double PE_CALL pe_pot_odds(double pot, double call) { return call / (pot + call); }

PE_API double PE_CALL pe_ev_call(double equity, double pot, double call) { return equity * (pot + call) - call; }

PE_API double PE_CALL pe_ev_bet(double fe, double pot, double bet, double eq)
{
    return fe * pot + (1 - fe) * (eq * (pot + 2 * bet) - bet);
}
