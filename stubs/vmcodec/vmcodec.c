/*
 * Stub: replacement for the native FEC library vmcodec.dll that VMCodec.cs (LayeredPacketizer and ChannelCodec)
 * call. Built with gcc into libvmcodec.so next to the programs; Mono loads it for
 * DllImport("vmcodec.dll").
 *
 * A systematic erasure code over GF(256): a group of n blocks of sz bytes lies contiguously in
 * one buffer; blocks 0..k-1 carry the data, blocks k..n-1 the redundancy. Block i >= k is
 * sum_j data[j] / (i ^ j), a Cauchy matrix under an identity, so any k blocks give back the data.
 * Per-block states: 0 missing, 1 generated, 2 received, >= 3 dropped.
 */
#include <stdint.h>
#include <string.h>

#define VM_GENERATED 1
#define VM_NEW 2
#define MAX_N 64

static uint8_t gf_exp[512];
static uint8_t gf_log[256];
static uint8_t gf_mul[256][256];

__attribute__((constructor))
static void gf_init(void)
{
	int i, j, x = 1;

	for (i = 0; i < 255; i++)
	{
		gf_exp[i] = gf_exp[i + 255] = (uint8_t)x;
		gf_log[x] = (uint8_t)i;
		x <<= 1;
		if (x & 0x100)
			x ^= 0x11d;
	}
	for (i = 1; i < 256; i++)
		for (j = 1; j < 256; j++)
			gf_mul[i][j] = gf_exp[gf_log[i] + gf_log[j]];
}

static uint8_t gf_inv(uint8_t a)
{
	return gf_exp[255 - gf_log[a]];
}

/* Coefficient of data block j in block row (identity for data rows). */
static uint8_t coef(int k, int row, int j)
{
	if (row < k)
		return row == j;
	return gf_inv((uint8_t)(row ^ j));
}

static void mul_add(uint8_t *dst, const uint8_t *src, uint8_t c, int sz)
{
	const uint8_t *m = gf_mul[c];
	int i;

	if (c == 0)
		return;
	for (i = 0; i < sz; i++)
		dst[i] ^= m[src[i]];
}

static int present(int state)
{
	return state == VM_NEW || state == VM_GENERATED;
}

/* A handle holds k and n themselves: the code has no other state. 0 for an invalid pair. */
int vm_new(int k, int n)
{
	if (k < 1 || n < k || n > MAX_N)
		return 0;
	return (n << 8) | k;
}

void vm_free(int code)
{
	(void)code;
}

/* Computes every redundancy block whose state is not 2 from the data blocks; every block not in
 * state 2 is then marked generated. */
void vm_encode_single_block(int code, uint8_t *buf, int *state, int sz)
{
	int k = code & 0xff, n = code >> 8, i, j;

	if (k == 0 || sz < 0)
		return;
	for (i = 0; i < n; i++)
	{
		if (state[i] == VM_NEW)
			continue;
		if (i >= k)
		{
			memset(buf + (size_t)i * sz, 0, sz);
			for (j = 0; j < k; j++)
				mul_add(buf + (size_t)i * sz, buf + (size_t)j * sz, coef(k, i, j), sz);
		}
		state[i] = VM_GENERATED;
	}
}

/* Rebuilds in place the data blocks that are not present from the first k present blocks and
 * marks them generated. Returns 1 on success, 0 when fewer than k blocks are present. */
int vm_decode_single_block(int code, uint8_t *buf, int *state, int sz)
{
	int k = code & 0xff, n = code >> 8, i, j, r, c, piv, nsrc = 0, nmiss = 0;
	int src[MAX_N], miss[MAX_N];
	uint8_t m[MAX_N][MAX_N], inv[MAX_N][MAX_N], t;

	if (k == 0 || sz < 0)
		return 0;
	for (i = 0; i < n && nsrc < k; i++)
		if (present(state[i]))
			src[nsrc++] = i;
	for (j = 0; j < k; j++)
		if (!present(state[j]))
			miss[nmiss++] = j;
	if (nmiss == 0)
		return 1;
	if (nsrc < k)
		return 0;

	/* Invert the k x k matrix of the source rows (Gauss-Jordan). */
	for (r = 0; r < k; r++)
		for (c = 0; c < k; c++)
		{
			m[r][c] = coef(k, src[r], c);
			inv[r][c] = r == c;
		}
	for (c = 0; c < k; c++)
	{
		for (piv = c; m[piv][c] == 0; piv++)
			;
		for (j = 0; j < k; j++)
		{
			t = m[c][j]; m[c][j] = m[piv][j]; m[piv][j] = t;
			t = inv[c][j]; inv[c][j] = inv[piv][j]; inv[piv][j] = t;
		}
		t = gf_inv(m[c][c]);
		for (j = 0; j < k; j++)
		{
			m[c][j] = gf_mul[t][m[c][j]];
			inv[c][j] = gf_mul[t][inv[c][j]];
		}
		for (r = 0; r < k; r++)
		{
			if (r == c || m[r][c] == 0)
				continue;
			t = m[r][c];
			for (j = 0; j < k; j++)
			{
				m[r][j] ^= gf_mul[t][m[c][j]];
				inv[r][j] ^= gf_mul[t][inv[c][j]];
			}
		}
	}

	for (i = 0; i < nmiss; i++)
	{
		uint8_t *dst = buf + (size_t)miss[i] * sz;

		memset(dst, 0, sz);
		for (r = 0; r < k; r++)
			mul_add(dst, buf + (size_t)src[r] * sz, inv[miss[i]][r], sz);
		state[miss[i]] = VM_GENERATED;
	}
	return 1;
}
