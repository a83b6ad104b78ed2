/*
 * Stand-in for Windows DPAPI (Crypt32.dll CryptProtectData / CryptUnprotectData), built as
 * libCrypt32.so so that Mono resolves DllImport("Crypt32.dll") on Linux.
 *
 * Data is bound to the current user through a random secret kept in $HOME/.dpapi-standin-secret
 * (created on first use, mode 0600). A blob is "DPS1" + 16-byte nonce + 8-byte tag + the data
 * XORed with a keystream drawn from the secret and the nonce. Plain, not Windows' algorithm, but
 * only the same secret turns a blob back into its data; any other blob or secret fails.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { int cbData; unsigned char *pbData; } DATA_BLOB;

#define SECRET_LEN 32
#define NONCE_LEN 16
#define TAG_LEN 8
#define HEADER_LEN (4 + NONCE_LEN + TAG_LEN)

static int read_random(unsigned char *buf, size_t len)
{
    int fd = open("/dev/urandom", O_RDONLY);
    if (fd < 0) return 0;
    ssize_t n = read(fd, buf, len);
    close(fd);
    return n == (ssize_t)len;
}

static int load_secret(unsigned char *secret)
{
    const char *home = getenv("HOME");
    char path[4096];
    snprintf(path, sizeof path, "%s/.dpapi-standin-secret", home ? home : ".");
    FILE *f = fopen(path, "rb");
    if (f) {
        size_t n = fread(secret, 1, SECRET_LEN, f);
        fclose(f);
        if (n == SECRET_LEN) return 1;
    }
    if (!read_random(secret, SECRET_LEN)) return 0;
    int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, S_IRUSR | S_IWUSR);
    if (fd < 0) return 0;
    int ok = write(fd, secret, SECRET_LEN) == SECRET_LEN;
    close(fd);
    return ok;
}

/* splitmix64 over a state seeded from the secret and the nonce. */
static uint64_t mix(uint64_t *state)
{
    uint64_t z = (*state += 0x9E3779B97F4A7C15ULL);
    z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ULL;
    z = (z ^ (z >> 27)) * 0x94D049BB133111EBULL;
    return z ^ (z >> 31);
}

static uint64_t seed(const unsigned char *secret, const unsigned char *nonce, uint64_t domain)
{
    uint64_t state = domain, acc = 0;
    for (int i = 0; i < SECRET_LEN; i++) { state ^= secret[i]; acc ^= mix(&state); }
    for (int i = 0; i < NONCE_LEN; i++) { state ^= nonce[i]; acc ^= mix(&state); }
    return acc;
}

static void xor_stream(const unsigned char *secret, const unsigned char *nonce,
                       const unsigned char *in, unsigned char *out, int len)
{
    uint64_t state = seed(secret, nonce, 1), word = 0;
    for (int i = 0; i < len; i++) {
        if (i % 8 == 0) word = mix(&state);
        out[i] = in[i] ^ (unsigned char)(word >> (8 * (i % 8)));
    }
}

static void make_tag(const unsigned char *secret, const unsigned char *nonce,
                     const unsigned char *data, int len, unsigned char *tag)
{
    uint64_t state = seed(secret, nonce, 2), h = mix(&state);
    for (int i = 0; i < len; i++) { state ^= data[i] + ((uint64_t)i << 8); h ^= mix(&state); }
    memcpy(tag, &h, TAG_LEN);
}

int CryptProtectData(DATA_BLOB *in, const char *descr, DATA_BLOB *entropy, void *reserved,
                     void *prompt, int flags, DATA_BLOB *out)
{
    unsigned char secret[SECRET_LEN];
    (void)descr; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || in->cbData < 0 || !load_secret(secret)) return 0;
    unsigned char *blob = malloc(HEADER_LEN + in->cbData);
    if (!blob) return 0;
    memcpy(blob, "DPS1", 4);
    if (!read_random(blob + 4, NONCE_LEN)) { free(blob); return 0; }
    make_tag(secret, blob + 4, in->pbData, in->cbData, blob + 4 + NONCE_LEN);
    xor_stream(secret, blob + 4, in->pbData, blob + HEADER_LEN, in->cbData);
    out->cbData = HEADER_LEN + in->cbData;
    out->pbData = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *descr, DATA_BLOB *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *out)
{
    unsigned char secret[SECRET_LEN], tag[TAG_LEN];
    (void)descr; (void)entropy; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || in->cbData < HEADER_LEN || memcmp(in->pbData, "DPS1", 4) != 0 ||
        !load_secret(secret)) return 0;
    int len = in->cbData - HEADER_LEN;
    unsigned char *plain = malloc(len > 0 ? len : 1);
    if (!plain) return 0;
    xor_stream(secret, in->pbData + 4, in->pbData + HEADER_LEN, plain, len);
    make_tag(secret, in->pbData + 4, plain, len, tag);
    if (memcmp(tag, in->pbData + 4 + NONCE_LEN, TAG_LEN) != 0) { free(plain); return 0; }
    out->cbData = len;
    out->pbData = plain;
    return 1;
}
