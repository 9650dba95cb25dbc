/* Stand-in for the product's native "shim" library: TLS client connections, key generation and PKCS#12 for the C# client; the multi-user filter is not installed. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/ssl.h>
#include <openssl/x509v3.h>

typedef struct { const char *id, *hostname, *ip; int port, timeout; char tunnel, dtls, quic, no_crl;
  const char *p12, *ca, *realip, *clientVersion, *connectionBrokers; } connect_args;
typedef struct { const char *mode, *name, *key; } spa_args;
typedef struct { int code; char message[256]; } vpn_driver_error;

enum { E_NONE = 0, E_FAILED = 1, E_REFUSED = 2, E_TIMEOUT = 3, E_BAD_SERVER_CERT = 10, E_BAD_CA = 11,
       E_SERVER_NAME = 12, E_BAD_CLIENT_CERT = 13 };

typedef struct conn {
  struct conn *next;
  uint32_t handle;
  int fd, refs, closed, had_p12, cert_requested, verify;
  SSL_CTX *ctx;
  SSL *ssl;
  vpn_driver_error err;
} conn;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static conn *conns;
static uint32_t next_handle = 1;

static void seterr(vpn_driver_error *e, int code, const char *fmt, ...) {
  va_list ap;
  e->code = code;
  e->message[0] = 0;
  if (fmt) { va_start(ap, fmt); vsnprintf(e->message, sizeof e->message, fmt, ap); va_end(ap); }
}

static int empty(const char *s) { return !s || !*s; }

static long long now_ms(void) {
  struct timespec ts;
  clock_gettime(CLOCK_MONOTONIC, &ts);
  return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* Waits for events on fd until deadline (ms, <0 = forever). 1 ready, 0 timeout, -1 error. */
static int wait_fd(int fd, short events, long long deadline) {
  for (;;) {
    long long left = deadline < 0 ? -1 : deadline - now_ms();
    if (deadline >= 0 && left < 0) left = 0;
    struct pollfd p = { fd, events, 0 };
    int r = poll(&p, 1, left > 0x7fffffff ? 0x7fffffff : (int)left);
    if (r < 0 && errno == EINTR) continue;
    return r < 0 ? -1 : r > 0;
  }
}

static long long deadline_of(int seconds) { return seconds > 0 ? now_ms() + seconds * 1000LL : -1; }

static void ssl_msg(int write_p, int version, int type, const void *buf, size_t len, SSL *ssl, void *arg) {
  (void)version; (void)ssl;
  if (!write_p && type == SSL3_RT_HANDSHAKE && len > 0 && ((const unsigned char *)buf)[0] == SSL3_MT_CERTIFICATE_REQUEST)
    ((conn *)arg)->cert_requested = 1;
}

/* Maps a failed SSL call to an error code and message. */
static void ssl_fail(conn *c, int ret, vpn_driver_error *e) {
  int se = SSL_get_error(c->ssl, ret);
  unsigned long err = ERR_peek_error();
  long vr = c->verify ? SSL_get_verify_result(c->ssl) : X509_V_OK;
  if (vr != X509_V_OK)
    seterr(e, vr == X509_V_ERR_HOSTNAME_MISMATCH ? E_SERVER_NAME : E_BAD_SERVER_CERT,
           "server certificate: %s", X509_verify_cert_error_string(vr));
  else if (se == SSL_ERROR_ZERO_RETURN || (se == SSL_ERROR_SYSCALL && !err && (ret == 0 || !errno)) ||
           (err && ERR_GET_REASON(err) == SSL_R_UNEXPECTED_EOF_WHILE_READING))
    seterr(e, E_FAILED, "connection closed by peer");
  else if (se == SSL_ERROR_SYSCALL && !err)
    seterr(e, errno == ETIMEDOUT ? E_TIMEOUT : E_FAILED, "%s", strerror(errno));
  else {
    int r = ERR_GET_REASON(err);
    int client = c->had_p12 && (r == SSL_R_SSLV3_ALERT_BAD_CERTIFICATE || r == SSL_R_TLSV1_ALERT_UNKNOWN_CA ||
      r == SSL_R_TLSV13_ALERT_CERTIFICATE_REQUIRED || r == SSL_R_SSLV3_ALERT_CERTIFICATE_UNKNOWN ||
      r == SSL_R_SSLV3_ALERT_UNSUPPORTED_CERTIFICATE || r == SSL_R_SSLV3_ALERT_CERTIFICATE_EXPIRED ||
      r == SSL_R_SSLV3_ALERT_CERTIFICATE_REVOKED || r == SSL_R_TLSV1_ALERT_ACCESS_DENIED ||
      r == SSL_R_TLSV1_ALERT_DECRYPT_ERROR);
    seterr(e, client ? E_BAD_CLIENT_CERT : E_FAILED, "%s", err ? ERR_error_string(err, NULL) : "TLS error");
  }
  ERR_clear_error();
}

static void conn_free(conn *c) {
  if (c->ssl) { SSL_shutdown(c->ssl); SSL_free(c->ssl); }
  if (c->fd >= 0) close(c->fd);
  SSL_CTX_free(c->ctx);
  free(c);
}

static conn *acquire(uint32_t h) {
  pthread_mutex_lock(&lock);
  conn *c = conns;
  while (c && c->handle != h) c = c->next;
  if (c) c->refs++;
  pthread_mutex_unlock(&lock);
  return c;
}

static void release(conn *c) {
  pthread_mutex_lock(&lock);
  int gone = --c->refs == 0 && c->closed;
  pthread_mutex_unlock(&lock);
  if (gone) conn_free(c);
}

static int load_ca(SSL_CTX *ctx, const char *pem) {
  BIO *b = BIO_new_mem_buf(pem, -1);
  X509_STORE *st = X509_STORE_new();
  X509 *x;
  int n = 0;
  while ((x = PEM_read_bio_X509(b, NULL, NULL, NULL))) { n += X509_STORE_add_cert(st, x) == 1; X509_free(x); }
  unsigned long e = ERR_peek_last_error();
  int ok = n > 0 && (!e || ERR_GET_REASON(e) == PEM_R_NO_START_LINE);
  ERR_clear_error();
  BIO_free(b);
  if (ok) SSL_CTX_set_cert_store(ctx, st); else X509_STORE_free(st);
  return ok;
}

static int load_p12(SSL_CTX *ctx, const char *b64) {
  size_t n = strlen(b64), m = 0;
  char *s = malloc(n + 1);
  unsigned char *der = malloc(n + 1);
  int ok = 0;
  for (size_t i = 0; i < n; i++) if (!strchr(" \t\r\n", b64[i])) s[m++] = b64[i];
  int len = m && m % 4 == 0 ? EVP_DecodeBlock(der, (unsigned char *)s, (int)m) : -1;
  if (len > 0) {
    len -= (s[m - 1] == '=') + (s[m - 2] == '=');
    const unsigned char *p = der;
    PKCS12 *p12 = d2i_PKCS12(NULL, &p, len);
    EVP_PKEY *key = NULL;
    X509 *cert = NULL;
    STACK_OF(X509) *chain = NULL;
    if (p12 && PKCS12_parse(p12, NULL, &key, &cert, &chain) && key && cert) {
      ok = SSL_CTX_use_certificate(ctx, cert) == 1 && SSL_CTX_use_PrivateKey(ctx, key) == 1 &&
           SSL_CTX_check_private_key(ctx) == 1;
      for (int i = 0; ok && i < sk_X509_num(chain); i++) ok = SSL_CTX_add1_chain_cert(ctx, sk_X509_value(chain, i)) == 1;
    }
    PKCS12_free(p12); EVP_PKEY_free(key); X509_free(cert); sk_X509_pop_free(chain, X509_free);
  }
  ERR_clear_error();
  free(s); free(der);
  return ok;
}

static void send_spa(const spa_args *spa, const struct addrinfo *dst, const struct addrinfo *src) {
  const char *name = spa->name ? spa->name : "", *key = spa->key ? spa->key : "";
  char msg[512], pkt[640];
  unsigned char md[EVP_MAX_MD_SIZE];
  unsigned int mdlen = 0;
  int n = snprintf(msg, sizeof msg, "%s:%lld", name, (long long)time(NULL));
  if (n < 0 || n >= (int)sizeof msg) return;
  if (!HMAC(EVP_sha256(), key, (int)strlen(key), (unsigned char *)msg, (size_t)n, md, &mdlen)) return;
  int k = snprintf(pkt, sizeof pkt, "%s:", msg);
  for (unsigned int i = 0; i < mdlen; i++) k += snprintf(pkt + k, sizeof pkt - k, "%02x", md[i]);
  int u = socket(dst->ai_family, SOCK_DGRAM, 0);
  if (u < 0) return;
  if (!src || bind(u, src->ai_addr, src->ai_addrlen) == 0) sendto(u, pkt, k, 0, dst->ai_addr, dst->ai_addrlen);
  close(u);
}

uint32_t shim_connect(const connect_args *a, const spa_args *spa, vpn_driver_error *e) {
  struct addrinfo hints = { 0 }, *dst = NULL, *src = NULL;
  char port[16];
  uint32_t h = 0;
  int r;
  conn *c = calloc(1, sizeof *c);
  seterr(e, E_NONE, NULL);
  c->fd = -1;
  if (!a || empty(a->ip)) { seterr(e, E_FAILED, "no ip address"); goto fail; }
  long long deadline = deadline_of(a->timeout);
  hints.ai_flags = AI_NUMERICHOST | AI_NUMERICSERV;
  hints.ai_socktype = SOCK_STREAM;
  snprintf(port, sizeof port, "%d", a->port);
  if ((r = getaddrinfo(a->ip, port, &hints, &dst))) { seterr(e, E_FAILED, "bad address %s: %s", a->ip, gai_strerror(r)); goto fail; }
  hints.ai_family = dst->ai_family;
  hints.ai_flags |= AI_PASSIVE;
  if (!empty(a->realip) && (r = getaddrinfo(a->realip, "0", &hints, &src))) {
    seterr(e, E_FAILED, "bad local address %s: %s", a->realip, gai_strerror(r)); goto fail;
  }

  c->ctx = SSL_CTX_new(TLS_client_method());
  if (!c->ctx) { seterr(e, E_FAILED, "%s", ERR_error_string(ERR_get_error(), NULL)); goto fail; }
  SSL_CTX_set_min_proto_version(c->ctx, TLS1_2_VERSION);
  if (!empty(a->ca)) {
    if (!load_ca(c->ctx, a->ca)) { seterr(e, E_BAD_CA, "cannot parse CA certificate"); goto fail; }
    SSL_CTX_set_verify(c->ctx, SSL_VERIFY_PEER, NULL);
    c->verify = 1;
  } else SSL_CTX_set_verify(c->ctx, SSL_VERIFY_NONE, NULL);
  if (!empty(a->p12)) {
    if (!load_p12(c->ctx, a->p12)) { seterr(e, E_BAD_CLIENT_CERT, "cannot use client certificate"); goto fail; }
    c->had_p12 = 1;
  }

  if (spa && spa->mode && strcmp(spa->mode, "none")) send_spa(spa, dst, src);

  c->fd = socket(dst->ai_family, SOCK_STREAM | SOCK_CLOEXEC, 0);
  if (c->fd < 0) { seterr(e, E_FAILED, "socket: %s", strerror(errno)); goto fail; }
  fcntl(c->fd, F_SETFL, fcntl(c->fd, F_GETFL) | O_NONBLOCK);
  if (src && bind(c->fd, src->ai_addr, src->ai_addrlen)) { seterr(e, E_FAILED, "bind %s: %s", a->realip, strerror(errno)); goto fail; }
  if (connect(c->fd, dst->ai_addr, dst->ai_addrlen)) {
    int se = errno;
    socklen_t sl = sizeof se;
    if (se == EINPROGRESS) {
      r = wait_fd(c->fd, POLLOUT, deadline);
      if (r == 0) { seterr(e, E_TIMEOUT, "connect timed out"); goto fail; }
      se = r < 0 ? errno : getsockopt(c->fd, SOL_SOCKET, SO_ERROR, &se, &sl) ? errno : se;
    }
    if (se) { seterr(e, se == ECONNREFUSED ? E_REFUSED : se == ETIMEDOUT ? E_TIMEOUT : E_FAILED, "connect: %s", strerror(se)); goto fail; }
  }

  c->ssl = SSL_new(c->ctx);
  SSL_set_fd(c->ssl, c->fd);
  SSL_set_msg_callback(c->ssl, ssl_msg);
  SSL_set_msg_callback_arg(c->ssl, c);
  if (!empty(a->hostname)) {
    SSL_set_tlsext_host_name(c->ssl, a->hostname);
    if (!empty(a->ca)) SSL_set1_host(c->ssl, a->hostname);
  }
  ERR_clear_error();
  while ((r = SSL_connect(c->ssl)) != 1) {
    int se = SSL_get_error(c->ssl, r);
    if (se != SSL_ERROR_WANT_READ && se != SSL_ERROR_WANT_WRITE) { ssl_fail(c, r, e); goto fail; }
    r = wait_fd(c->fd, se == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline);
    if (r <= 0) { seterr(e, r ? E_FAILED : E_TIMEOUT, r ? strerror(errno) : "TLS handshake timed out"); goto fail; }
  }
  /* In TLS 1.3 the server judges our certificate after the client finished: wait briefly for its verdict. */
  if (c->had_p12 && c->cert_requested && SSL_version(c->ssl) >= TLS1_3_VERSION) {
    long long d = now_ms() + 1000;
    char b;
    if (deadline >= 0 && deadline < d) d = deadline;
    if (wait_fd(c->fd, POLLIN, d) > 0 && (r = SSL_peek(c->ssl, &b, 1)) <= 0) {
      int se = SSL_get_error(c->ssl, r);
      if (se != SSL_ERROR_WANT_READ && se != SSL_ERROR_WANT_WRITE) { ssl_fail(c, r, e); goto fail; }
    }
    ERR_clear_error();
  }

  pthread_mutex_lock(&lock);
  h = c->handle = next_handle++;
  c->next = conns;
  conns = c;
  pthread_mutex_unlock(&lock);
  c = NULL;
fail:
  if (c) conn_free(c);
  if (dst) freeaddrinfo(dst);
  if (src) freeaddrinfo(src);
  return h;
}

void shim_disconnect(uint32_t h) {
  pthread_mutex_lock(&lock);
  conn **p = &conns, *c;
  while ((c = *p) && c->handle != h) p = &c->next;
  int now = 0;
  if (c) { *p = c->next; c->closed = 1; now = c->refs == 0; if (!now) shutdown(c->fd, SHUT_RDWR); }
  pthread_mutex_unlock(&lock);
  if (now) conn_free(c);
}

void shim_get_last_error(uint32_t h, vpn_driver_error *e) {
  conn *c = acquire(h);
  if (!c) { seterr(e, E_FAILED, "unknown handle"); return; }
  pthread_mutex_lock(&lock);
  *e = c->err;
  pthread_mutex_unlock(&lock);
  release(c);
}

static void record(conn *c, const vpn_driver_error *e) {
  pthread_mutex_lock(&lock);
  c->err = *e;
  pthread_mutex_unlock(&lock);
}

int shim_read(uint32_t h, unsigned char *buf, int len, int timeout) {
  vpn_driver_error e;
  conn *c = acquire(h);
  int r, res = -1;
  if (!c) return -1;
  long long deadline = deadline_of(timeout);
  ERR_clear_error();
  for (;;) {
    if (!SSL_pending(c->ssl) && (r = wait_fd(c->fd, POLLIN, deadline)) <= 0) {
      if (r == 0) { seterr(&e, E_TIMEOUT, "read timed out"); res = 0; }
      else seterr(&e, E_FAILED, "poll: %s", strerror(errno));
      break;
    }
    r = SSL_read(c->ssl, buf, len);
    if (r > 0) { res = r; break; }
    int se = SSL_get_error(c->ssl, r);
    if (se == SSL_ERROR_WANT_READ) continue;
    if (se == SSL_ERROR_WANT_WRITE) { if (wait_fd(c->fd, POLLOUT, deadline) > 0) continue; seterr(&e, E_TIMEOUT, "read timed out"); res = 0; break; }
    ssl_fail(c, r, &e);
    break;
  }
  if (res <= 0) record(c, &e);
  release(c);
  return res;
}

int shim_write(uint32_t h, const unsigned char *buf, int len, int timeout) {
  vpn_driver_error e;
  conn *c = acquire(h);
  int off = 0;
  if (!c) return -1;
  ERR_clear_error();
  while (off < len) {
    int r = SSL_write(c->ssl, buf + off, len - off);
    if (r > 0) { off += r; continue; }
    int se = SSL_get_error(c->ssl, r);
    if (se == SSL_ERROR_WANT_READ || se == SSL_ERROR_WANT_WRITE) {
      int w = wait_fd(c->fd, se == SSL_ERROR_WANT_READ ? POLLIN : POLLOUT, deadline_of(timeout));
      if (w > 0) continue;
      seterr(&e, w ? E_FAILED : E_TIMEOUT, w ? strerror(errno) : "write timed out");
    } else ssl_fail(c, r, &e);
    record(c, &e);
    release(c);
    return off > 0 ? off : -1;
  }
  release(c);
  return len;
}

static char *bio_string(BIO *b) {
  char *data, *s;
  long n = BIO_get_mem_data(b, &data);
  if (n < 0 || !(s = malloc(n + 1))) return NULL;
  memcpy(s, data, n);
  s[n] = 0;
  return s;
}

char *shim_rsa_keygen(int bits) {
  EVP_PKEY *k = EVP_RSA_gen(bits);
  BIO *b = BIO_new(BIO_s_mem());
  char *s = NULL;
  if (k && b && PEM_write_bio_PrivateKey(b, k, NULL, NULL, 0, NULL, NULL) && PEM_write_bio_PUBKEY(b, k)) s = bio_string(b);
  EVP_PKEY_free(k);
  BIO_free(b);
  ERR_clear_error();
  return s;
}

char *shim_pkcs12_create(const char *cert_pem, const char *key_pem) {
  char *s = NULL;
  if (empty(cert_pem) || empty(key_pem)) return NULL;
  BIO *cb = BIO_new_mem_buf(cert_pem, -1), *kb = BIO_new_mem_buf(key_pem, -1);
  X509 *x = PEM_read_bio_X509(cb, NULL, NULL, NULL);
  EVP_PKEY *k = PEM_read_bio_PrivateKey(kb, NULL, NULL, (void *)"");
  PKCS12 *p = x && k && X509_check_private_key(x, k) ? PKCS12_create(NULL, NULL, k, x, NULL, 0, 0, 0, 0, 0) : NULL;
  unsigned char *der = NULL;
  int n = p ? i2d_PKCS12(p, &der) : -1;
  if (n > 0 && (s = malloc(4 * ((n + 2) / 3) + 1))) EVP_EncodeBlock((unsigned char *)s, der, n);
  OPENSSL_free(der);
  PKCS12_free(p); EVP_PKEY_free(k); X509_free(x);
  BIO_free(cb); BIO_free(kb);
  ERR_clear_error();
  return s;
}

int shim_mum_enable(void) { return -2; }
int shim_mum_add_mapping(const char *ip) { (void)ip; return -2; }
int shim_mum_remove_mapping(void) { return -2; }
