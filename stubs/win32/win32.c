/*
 * SUBSTITUTO (stub): as APIs nativas do Windows que o SellaTro chama por P/Invoke, para rodar sob o
 * Mono no Linux. Uma biblioteca só (libwin32.so), mapeada no SellaTro.exe.config por <dllmap> para
 * advapi32.dll, kernel32.dll, ntdll.dll, iphlpapi.dll, wintrust.dll e user32.dll. Só os membros
 * chamados; o que o Linux sabe vem do /proc, o resto responde como o Windows responderia a um caso
 * vazio (sem serviços, arquivo sem assinatura, arrasto de janela que não move nada).
 *
 * ETW: uma sessão de tempo real cujo ProcessTrace entrega ao callback EVENT_RECORDs de
 * Kernel-Network e DNS-Client montados a partir das linhas do arquivo SELLATRO_ETW_FEED, lido do
 * começo e seguido enquanto cresce, até a sessão parar; uma sessão nova no mesmo processo segue de
 * onde a anterior parou. Sem a variável a sessão roda e não entrega nada; com um arquivo que existe
 * mas não pode ser lido, StartTrace falha como no Windows sem direitos (acesso negado). Formato de
 * uma linha (campos separados por espaços; '#' começa comentário):
 *
 *   tcp|udp send|recv PID BYTES IP_LOCAL PORTA_LOCAL IP_REMOTO PORTA_REMOTA
 *   dns PID NOME IP[,IP...]
 *
 * Endereços IPv4 ou IPv6 (os dois de uma linha da mesma família).
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dirent.h>
#include <errno.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar;
#define ERRO_ACESSO_NEGADO 5
#define ERRO_PARAMETRO 87
#define ERRO_BUFFER 122
#define ERRO_JA_EXISTE 183
#define ERRO_SEM_INSTANCIA 4201

/* ---------- ETW ---------- */

static const uint8_t GuidRede[16] = {0x49,0x2A,0xD4,0x7D,0x29,0x53,0x32,0x48,0x8D,0xFD,0x43,0xD9,0x79,0x15,0x3A,0x88};
static const uint8_t GuidDns[16] = {0x6E,0x12,0x95,0x1C,0xEA,0x7E,0xA9,0x49,0xA3,0xFE,0xA3,0x78,0xB0,0x3D,0xDB,0x4D};
static volatile int sessaoAtiva, parar;
static void (*retorno)(void *);

uint32_t StartTraceW(uint64_t *h, const wchar *nome, void *props) {
  if (sessaoAtiva) return ERRO_JA_EXISTE;
  const char *caminho = getenv("SELLATRO_ETW_FEED");
  FILE *f = caminho && *caminho ? fopen(caminho, "r") : NULL;
  if (f) fclose(f);
  else if (caminho && *caminho && errno == EACCES) return ERRO_ACESSO_NEGADO;
  sessaoAtiva = 1; parar = 0; *h = 1;
  return 0;
}

uint32_t ControlTraceW(uint64_t h, const wchar *nome, void *props, uint32_t codigo) {
  if (!sessaoAtiva) return ERRO_SEM_INSTANCIA;
  if (codigo == 1) { sessaoAtiva = 0; parar = 1; }
  return 0;
}

uint32_t EnableTraceEx2(uint64_t h, const void *provedor, uint32_t codigo, uint8_t nivel, uint64_t qualquer,
                        uint64_t todas, uint32_t espera, void *param) {
  return 0;
}

uint64_t OpenTraceW(void *log) {
  memcpy(&retorno, (char *)log + 424, sizeof(retorno));
  return 2;
}

uint32_t CloseTrace(uint64_t h) { return 0; }

static void Entregar(const uint8_t *guid, int id, uint32_t pid, const void *dados, int tamanho) {
  uint8_t reg[112];
  memset(reg, 0, sizeof(reg));
  memcpy(reg + 12, &pid, 4);
  memcpy(reg + 24, guid, 16);
  uint16_t id16 = (uint16_t)id, t16 = (uint16_t)tamanho;
  memcpy(reg + 40, &id16, 2);
  memcpy(reg + 86, &t16, 2);
  memcpy(reg + 96, &dados, sizeof(void *));
  if (retorno) retorno(reg);
}

static int Utf16(wchar *destino, const char *s) {
  int n = 0;
  for (; *s; s++) destino[n++] = (unsigned char)*s;
  destino[n++] = 0;
  return n;
}

static void Linha(char *l) {
  char *c = strchr(l, '#');
  if (c) *c = 0;
  char tipo[8], sentido[8], local[64], remoto[64], nome[256], ips[1024];
  unsigned pid, bytes, pl, pr;
  if (sscanf(l, "%7s %7s %u %u %63s %u %63s %u", tipo, sentido, &pid, &bytes, local, &pl, remoto, &pr) == 8) {
    uint8_t carga[44] = {0}, a[16], b[16];
    int v6 = strchr(local, ':') != NULL, n = v6 ? 16 : 4, d = v6 ? 40 : 16;
    if (inet_pton(v6 ? AF_INET6 : AF_INET, remoto, a) != 1 || inet_pton(v6 ? AF_INET6 : AF_INET, local, b) != 1) return;
    memcpy(carga, &pid, 4); memcpy(carga + 4, &bytes, 4);
    memcpy(carga + 8, a, n); memcpy(carga + 8 + n, b, n);
    carga[d] = pr >> 8; carga[d + 1] = pr & 0xFF; carga[d + 2] = pl >> 8; carga[d + 3] = pl & 0xFF;
    int id = (strcmp(tipo, "udp") == 0 ? 42 : 10) + (v6 ? 16 : 0) + (strcmp(sentido, "recv") == 0 ? 1 : 0);
    Entregar(GuidRede, id, pid, carga, d + 4);
  } else if (sscanf(l, "dns %u %255s %1000s", &pid, nome, ips) == 3) {
    wchar carga[1400];
    int n = Utf16(carga, nome);
    uint32_t fixos[4] = {strchr(ips, ':') ? 28 : 1, 0, 0, 0};
    memcpy(carga + n, fixos, 16);
    n += 8;
    for (char *p = ips; *p; p++) if (*p == ',') *p = ';';
    strcat(ips, ";");
    n += Utf16(carga + n, ips);
    Entregar(GuidDns, 3008, pid, carga, n * 2);
  }
}

/* Onde a última sessão parou, e em qual arquivo. */
static char feedLido[4096];
static long posicaoFeed;

uint32_t ProcessTrace(uint64_t *handles, uint32_t n, void *inicio, void *fim) {
  const char *caminho = getenv("SELLATRO_ETW_FEED");
  FILE *f = NULL;
  char l[2048];
  while (!parar) {
    if (!f && caminho && *caminho && (f = fopen(caminho, "r"))) {
      if (strcmp(feedLido, caminho) != 0) { snprintf(feedLido, sizeof(feedLido), "%s", caminho); posicaoFeed = 0; }
      fseek(f, posicaoFeed, SEEK_SET);
    }
    while (f && !parar) {
      long pos = ftell(f);
      if (!fgets(l, sizeof(l), f)) { clearerr(f); break; }
      if (!strchr(l, '\n')) { fseek(f, pos, SEEK_SET); break; }
      Linha(l);
      posicaoFeed = ftell(f);
    }
    usleep(100000);
  }
  if (f) fclose(f);
  return 0;
}

/* ---------- processos (kernel32, ntdll, advapi32) ---------- */

enum { ObjProcesso = 0x50524F43, ObjFoto = 0x464F544F, ObjToken = 0x544F4B4E };
typedef struct { uint32_t tipo; int pid; int *pids; int total, atual; } Objeto;

static int LerArquivo(int pid, const char *nome, char *buf, int tam) {
  char caminho[64];
  snprintf(caminho, sizeof(caminho), "/proc/%d/%s", pid, nome);
  FILE *f = fopen(caminho, "r");
  if (!f) return -1;
  int n = (int)fread(buf, 1, tam - 1, f);
  fclose(f);
  buf[n < 0 ? 0 : n] = 0;
  return n;
}

void *OpenProcess(uint32_t acesso, int herdar, int pid) {
  char caminho[64];
  struct stat st;
  snprintf(caminho, sizeof(caminho), "/proc/%d", pid);
  if (pid <= 0 || stat(caminho, &st) != 0) { errno = ERRO_PARAMETRO; return NULL; }
  Objeto *o = calloc(1, sizeof(Objeto));
  o->tipo = ObjProcesso; o->pid = pid;
  return o;
}

int CloseHandle(void *h) {
  Objeto *o = h;
  if (!o) return 0;
  free(o->pids);
  free(o);
  return 1;
}

int QueryFullProcessImageNameW(void *h, uint32_t flags, wchar *buf, uint32_t *tam) {
  Objeto *o = h;
  char caminho[64], destino[1024];
  snprintf(caminho, sizeof(caminho), "/proc/%d/exe", o->pid);
  ssize_t n = readlink(caminho, destino, sizeof(destino) - 1);
  if (n < 0) { errno = ERRO_ACESSO_NEGADO; return 0; }
  destino[n] = 0;
  if ((uint32_t)n + 1 > *tam) { errno = ERRO_BUFFER; return 0; }
  *tam = Utf16(buf, destino) - 1;
  return 1;
}

/* Inicio do processo em FILETIME (100 ns desde 1601), do starttime do /proc e do btime do boot. */
int GetProcessTimes(void *h, int64_t *criacao, int64_t *saida, int64_t *kernel, int64_t *usuario) {
  Objeto *o = h;
  char buf[4096];
  if (LerArquivo(o->pid, "stat", buf, sizeof(buf)) < 0) { errno = ERRO_ACESSO_NEGADO; return 0; }
  char *p = strrchr(buf, ')');
  unsigned long long inicio = 0;
  for (int campo = 2; p && campo < 22; campo++) p = strchr(p + 1, ' ');
  if (!p || sscanf(p + 1, "%llu", &inicio) != 1) return 0;
  FILE *f = fopen("/proc/stat", "r");
  unsigned long long btime = 0;
  char l[256];
  while (f && fgets(l, sizeof(l), f)) if (sscanf(l, "btime %llu", &btime) == 1) break;
  if (f) fclose(f);
  double segundos = btime + (double)inicio / sysconf(_SC_CLK_TCK);
  *criacao = (int64_t)((segundos + 11644473600.0) * 10000000.0);
  *saida = *kernel = *usuario = 0;
  return 1;
}

int32_t NtQueryInformationProcess(void *h, int classe, void *buf, int tam, int *retornado) {
  Objeto *o = h;
  char linha[32768];
  int n = LerArquivo(o->pid, "cmdline", linha, sizeof(linha));
  if (classe != 60 || n < 0) return (int32_t)0xC0000022;
  while (n > 0 && linha[n - 1] == 0) n--;
  for (int i = 0; i < n; i++) if (!linha[i]) linha[i] = ' ';
  linha[n] = 0;
  int precisa = 16 + (n + 1) * 2;
  *retornado = precisa;
  if (tam < precisa) return (int32_t)0xC0000004;
  wchar *texto = (wchar *)((char *)buf + 16);
  Utf16(texto, linha);
  uint16_t bytes = (uint16_t)(n * 2), max = (uint16_t)(n * 2 + 2);
  memcpy(buf, &bytes, 2);
  memcpy((char *)buf + 2, &max, 2);
  memcpy((char *)buf + 8, &texto, sizeof(void *));
  return 0;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid) {
  Objeto *o = calloc(1, sizeof(Objeto));
  o->tipo = ObjFoto;
  DIR *d = opendir("/proc");
  struct dirent *e;
  int cap = 0;
  while (d && (e = readdir(d))) {
    int p = atoi(e->d_name);
    if (p <= 0) continue;
    if (o->total == cap) o->pids = realloc(o->pids, (cap = cap * 2 + 64) * sizeof(int));
    o->pids[o->total++] = p;
  }
  if (d) closedir(d);
  return o;
}

static int Preencher(Objeto *o, uint8_t *entrada) {
  char buf[4096];
  while (o->atual < o->total) {
    int pid = o->pids[o->atual++];
    if (LerArquivo(pid, "stat", buf, sizeof(buf)) < 0) continue;
    char *abre = strchr(buf, '('), *fecha = strrchr(buf, ')');
    int ppid = 0;
    if (!abre || !fecha || sscanf(fecha + 2, "%*c %d", &ppid) != 1) continue;
    *fecha = 0;
    memset(entrada + 4, 0, 564);
    memcpy(entrada + 8, &pid, 4);
    memcpy(entrada + 32, &ppid, 4);
    Utf16((wchar *)(entrada + 44), abre + 1);
    return 1;
  }
  errno = 18;
  return 0;
}

int Process32FirstW(void *h, uint8_t *entrada) { ((Objeto *)h)->atual = 0; return Preencher(h, entrada); }
int Process32NextW(void *h, uint8_t *entrada) { return Preencher(h, entrada); }

int OpenProcessToken(void *h, uint32_t acesso, void **token) {
  Objeto *t = calloc(1, sizeof(Objeto));
  t->tipo = ObjToken; t->pid = ((Objeto *)h)->pid;
  *token = t;
  return 1;
}

/* Elevado = o processo roda como uid 0. */
int GetTokenInformation(void *token, int classe, int *elevado, int tam, int *retornado) {
  char buf[4096];
  unsigned uid = 1;
  if (classe != 20 || LerArquivo(((Objeto *)token)->pid, "status", buf, sizeof(buf)) < 0) { errno = ERRO_ACESSO_NEGADO; return 0; }
  char *u = strstr(buf, "\nUid:");
  if (u) sscanf(u + 5, "%u", &uid);
  *elevado = uid == 0;
  *retornado = 4;
  return 1;
}

/* O Linux não tem serviços do Windows: lista vazia. */
void *OpenSCManagerW(const wchar *maquina, const wchar *banco, uint32_t acesso) { return calloc(1, sizeof(Objeto)); }
int CloseServiceHandle(void *h) { free(h); return 1; }
int EnumServicesStatusExW(void *scm, int nivel, uint32_t tipo, uint32_t estado, void *buf, uint32_t tam,
                          uint32_t *necessario, uint32_t *quantidade, uint32_t *retomar, const wchar *grupo) {
  *necessario = 0; *quantidade = 0; *retomar = 0;
  return 1;
}

/* ---------- wintrust: todo arquivo sem assinatura, fora de catálogo ---------- */

int32_t WinVerifyTrust(void *hwnd, void *acao, void *dados) { return (int32_t)0x800B0100; }
int CryptCATAdminAcquireContext2(void **h, void *sub, const wchar *alg, void *pol, uint32_t flags) { errno = 2; return 0; }
int CryptCATAdminCalcHashFromFileHandle2(void *h, void *arq, uint32_t *tam, uint8_t *hash, uint32_t flags) { errno = 2; return 0; }
void *CryptCATAdminEnumCatalogFromHash(void *h, uint8_t *hash, uint32_t tam, uint32_t flags, void **anterior) { return NULL; }
int CryptCATCatalogInfoFromContext(void *cat, void *info, uint32_t flags) { return 0; }
int CryptCATAdminReleaseCatalogContext(void *h, void *cat, uint32_t flags) { return 1; }
int CryptCATAdminReleaseContext(void *h, uint32_t flags) { return 1; }

/* ---------- user32: o arrasto pelo cabeçalho não move a janela aqui ---------- */

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t w, intptr_t l) { return 0; }

/* ---------- iphlpapi ---------- */

static uint32_t Porta(unsigned p) { return (uint32_t)htons((uint16_t)p); }

/* Dono de um socket: o processo que tem o inode entre os seus descritores. */
static int DonoDoInode(unsigned long inode) {
  char alvo[64], caminho[300], link[64];
  snprintf(alvo, sizeof(alvo), "socket:[%lu]", inode);
  DIR *d = opendir("/proc");
  struct dirent *e;
  int dono = 0;
  while (!dono && d && (e = readdir(d))) {
    int pid = atoi(e->d_name);
    if (pid <= 0) continue;
    snprintf(caminho, sizeof(caminho), "/proc/%d/fd", pid);
    DIR *fds = opendir(caminho);
    struct dirent *fd;
    while (fds && (fd = readdir(fds))) {
      snprintf(caminho, sizeof(caminho), "/proc/%d/fd/%s", pid, fd->d_name);
      ssize_t n = readlink(caminho, link, sizeof(link) - 1);
      if (n > 0) { link[n] = 0; if (strcmp(link, alvo) == 0) { dono = pid; break; } }
    }
    if (fds) closedir(fds);
  }
  if (d) closedir(d);
  return dono;
}

/* Linhas de /proc/net/{tcp,tcp6,udp,udp6} que escutam (TCP LISTEN = 0A; UDP todas). */
static int Tabela(void *buf, int *tam, int udp, int af) {
  char caminho[32], l[512], hex[40];
  snprintf(caminho, sizeof(caminho), "/proc/net/%s%s", udp ? "udp" : "tcp", af == 23 ? "6" : "");
  int v6 = af == 23, linha = udp ? (v6 ? 28 : 12) : (v6 ? 56 : 24);
  uint8_t tabela[65536];
  uint32_t n = 0;
  FILE *f = fopen(caminho, "r");
  if (f) fgets(l, sizeof(l), f);
  while (f && fgets(l, sizeof(l), f) && 4 + (n + 1) * linha <= sizeof(tabela)) {
    unsigned porta, estado;
    unsigned long inode;
    if (sscanf(l, " %*d: %39[0-9A-Fa-f]:%x %*s %x %*s %*s %*s %*s %*s %lu", hex, &porta, &estado, &inode) != 4) continue;
    if (!udp && estado != 0x0A) continue;
    uint8_t end[16];
    for (int i = 0; i < (v6 ? 16 : 4); i++) {
      unsigned b;
      sscanf(hex + 2 * (i / 4 * 4 + 3 - i % 4), "%2x", &b);
      end[i] = (uint8_t)b;
    }
    uint8_t *r = tabela + 4 + n * linha;
    memset(r, 0, linha);
    uint32_t pid = (uint32_t)DonoDoInode(inode), p = Porta(porta), escuta = 2;
    if (udp) { memcpy(r, end, v6 ? 16 : 4); memcpy(r + (v6 ? 20 : 4), &p, 4); memcpy(r + (v6 ? 24 : 8), &pid, 4); }
    else if (!v6) { memcpy(r, &escuta, 4); memcpy(r + 4, end, 4); memcpy(r + 8, &p, 4); memcpy(r + 20, &pid, 4); }
    else { memcpy(r, end, 16); memcpy(r + 20, &p, 4); memcpy(r + 48, &escuta, 4); memcpy(r + 52, &pid, 4); }
    n++;
  }
  if (f) fclose(f);
  memcpy(tabela, &n, 4);
  int precisa = 4 + n * linha;
  if (!buf || *tam < precisa) { *tam = precisa; return ERRO_BUFFER; }
  memcpy(buf, tabela, precisa);
  *tam = precisa;
  return 0;
}

int GetExtendedTcpTable(void *buf, int *tam, int ordenar, int af, int classe, int r) { return Tabela(buf, tam, 0, af); }
int GetExtendedUdpTable(void *buf, int *tam, int ordenar, int af, int classe, int r) { return Tabela(buf, tam, 1, af); }

/* Cache ARP de /proc/net/arp em linhas MIB_IPNETROW de 24 bytes. */
int GetIpNetTable(void *buf, int *tam, int ordenar) {
  uint8_t tabela[4 + 256 * 24];
  uint32_t n = 0;
  char l[256], ip[64], mac[64], dev[64];
  unsigned tipo, flags;
  FILE *f = fopen("/proc/net/arp", "r");
  if (f) fgets(l, sizeof(l), f);
  while (f && n < 256 && fgets(l, sizeof(l), f)) {
    if (sscanf(l, "%63s %x %x %63s %*s %63s", ip, &tipo, &flags, mac, dev) != 5) continue;
    uint8_t *r = tabela + 4 + n * 24;
    memset(r, 0, 24);
    uint32_t indice = if_nametoindex(dev), tamMac = 6, estado = (flags & 2) ? 3 : 2;
    unsigned m[6];
    if (sscanf(mac, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) != 6) continue;
    memcpy(r, &indice, 4);
    memcpy(r + 4, &tamMac, 4);
    for (int i = 0; i < 6; i++) r[8 + i] = (uint8_t)m[i];
    inet_pton(AF_INET, ip, r + 16);
    memcpy(r + 20, &estado, 4);
    n++;
  }
  if (f) fclose(f);
  memcpy(tabela, &n, 4);
  int precisa = 4 + n * 24;
  if (!buf || *tam < precisa) { *tam = precisa; return ERRO_BUFFER; }
  memcpy(buf, tabela, precisa);
  return 0;
}
