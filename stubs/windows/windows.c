/* Stand-in for Windows on this machine, not Windows: the user32, dwmapi, kernel32 and ntdll calls
   that som-da-janela's and Instalando's Native classes declare, answered from a window table, the
   text file named by JANELAS, read again at every call. Built into one library that is linked
   under each of those names, so they share one state. The table's lines are in the README. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <errno.h>

typedef struct { int32_t l, t, r, b; } Ret;

typedef struct {
    intptr_t hwnd, pai, dono, acima;
    uint32_t pid, estilo, estiloEx;
    int visivel, minimizada, encoberta, canto, frente;
    Ret ret, cliente;
    char classe[256], titulo[1024];
} Janela;

typedef struct { uint32_t pid; char exe[1024]; } Processo;

static Janela janelas[256];
static Processo processos[256];
static int nJanelas, nProcessos, major, minor, build, dpi;
static intptr_t naFrente;
static pthread_mutex_t trava = PTHREAD_MUTEX_INITIALIZER;

/* Reads the table again; the caller holds trava. */
static void ler(void)
{
    nJanelas = nProcessos = 0;
    major = 10; minor = 0; build = 19045; dpi = 96;
    const char *nome = getenv("JANELAS");
    FILE *f = nome ? fopen(nome, "r") : NULL;
    char linha[4096];
    while (f && fgets(linha, sizeof linha, f)) {
        linha[strcspn(linha, "\r\n")] = 0;
        char *p = linha + strspn(linha, " \t"), tipo[16] = "";
        if (!*p || *p == '#') continue;
        sscanf(p, "%15s", tipo);
        Janela *j = !strcmp(tipo, "janela") && nJanelas < 256 ? &janelas[nJanelas++] : NULL;
        Processo *pr = !strcmp(tipo, "processo") && nProcessos < 256 ? &processos[nProcessos++] : NULL;
        int clienteDado = 0;
        if (j) { memset(j, 0, sizeof *j); j->visivel = 1; }
        if (pr) memset(pr, 0, sizeof *pr);
        for (p += strcspn(p, " \t"); *p; ) {
            p += strspn(p, " \t");
            char *chave = p, *valor = strchr(p, '=');
            if (!valor) break;
            *valor++ = 0;
            if (!strcmp(chave, "titulo") || !strcmp(chave, "exe")) {
                /* Tells to the end of the line. */
                if (j && chave[0] == 't') snprintf(j->titulo, sizeof j->titulo, "%s", valor);
                if (pr && chave[0] == 'e') snprintf(pr->exe, sizeof pr->exe, "%s", valor);
                break;
            }
            p = valor + strcspn(valor, " \t");
            if (*p) *p++ = 0;
            long long n = strtoll(valor, NULL, 10);
            if (!strcmp(tipo, "sistema")) {
                if (!strcmp(chave, "versao")) sscanf(valor, "%d.%d.%d", &major, &minor, &build);
                if (!strcmp(chave, "dpi")) dpi = (int)n;
            }
            if (pr && !strcmp(chave, "pid")) pr->pid = (uint32_t)n;
            if (!j) continue;
            if (!strcmp(chave, "hwnd")) j->hwnd = (intptr_t)n;
            else if (!strcmp(chave, "pai")) j->pai = (intptr_t)n;
            else if (!strcmp(chave, "dono")) j->dono = (intptr_t)n;
            else if (!strcmp(chave, "pid")) j->pid = (uint32_t)n;
            else if (!strcmp(chave, "classe")) snprintf(j->classe, sizeof j->classe, "%s", valor);
            else if (!strcmp(chave, "visivel")) j->visivel = (int)n;
            else if (!strcmp(chave, "minimizada")) j->minimizada = (int)n;
            else if (!strcmp(chave, "encoberta")) j->encoberta = (int)n;
            else if (!strcmp(chave, "estilo")) j->estilo = (uint32_t)strtoul(valor, NULL, 16);
            else if (!strcmp(chave, "estiloEx")) j->estiloEx = (uint32_t)strtoul(valor, NULL, 16);
            else if (!strcmp(chave, "canto")) j->canto = (int)n;
            else if (!strcmp(chave, "frente")) j->frente = (int)n;
            else if (!strcmp(chave, "ret")) sscanf(valor, "%d,%d,%d,%d", &j->ret.l, &j->ret.t, &j->ret.r, &j->ret.b);
            else if (!strcmp(chave, "cliente"))
                clienteDado = sscanf(valor, "%d,%d,%d,%d", &j->cliente.l, &j->cliente.t, &j->cliente.r, &j->cliente.b) == 4;
        }
        if (j && !clienteDado) j->cliente = j->ret;
    }
    if (f) fclose(f);
}

/* Copies the window's line into *j, with the window just above it; 0 when the table lacks it. */
static int achar(intptr_t hwnd, Janela *j)
{
    int achou = 0;
    pthread_mutex_lock(&trava);
    ler();
    for (int i = 0; i < nJanelas && hwnd && !achou; i++) {
        if (janelas[i].hwnd != hwnd) continue;
        *j = janelas[i];
        j->acima = 0;
        for (int k = i - 1; k >= 0 && !j->acima; k--)
            if (janelas[k].pai == j->pai) j->acima = janelas[k].hwnd;
        achou = 1;
    }
    pthread_mutex_unlock(&trava);
    return achou;
}

/* The image path from a processo line, else from /proc; 0 when neither has it. */
static int caminho(uint32_t pid, char *exe, size_t tamanho)
{
    int achou = 0;
    pthread_mutex_lock(&trava);
    ler();
    for (int i = 0; i < nProcessos && !achou; i++)
        if (processos[i].pid == pid) achou = snprintf(exe, tamanho, "%s", processos[i].exe) >= 0;
    pthread_mutex_unlock(&trava);
    if (achou) return 1;
    char link[64];
    snprintf(link, sizeof link, "/proc/%u/exe", pid);
    ssize_t n = readlink(link, exe, tamanho - 1);
    if (n < 0) return 0;
    exe[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16 into out (max units with the final 0); the units written, or with out NULL
   the length. */
static int utf16(const char *s, uint16_t *out, int max)
{
    uint16_t tudo[4096];
    int n = 0;
    for (const unsigned char *u = (const unsigned char *)s; *u && n < 4094; ) {
        uint32_t c = *u++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x7F >> (extra + 1);
        while (extra-- > 0 && (*u & 0xC0) == 0x80) c = c << 6 | (*u++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            tudo[n++] = (uint16_t)(0xD800 | c >> 10);
            tudo[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else tudo[n++] = (uint16_t)c;
    }
    if (!out) return n;
    if (max <= 0) return 0;
    if (n > max - 1) n = max - 1;
    memcpy(out, tudo, n * sizeof *out);
    out[n] = 0;
    return n;
}

typedef int (*Visita)(intptr_t, intptr_t);

/* Visits the windows whose pai is pai, in the table's order, from a copy of the list so that the
   callback may call in again. */
static int enumerar(intptr_t pai, Visita visita, intptr_t param)
{
    intptr_t lista[256];
    int n = 0;
    pthread_mutex_lock(&trava);
    ler();
    for (int i = 0; i < nJanelas; i++)
        if (janelas[i].pai == pai) lista[n++] = janelas[i].hwnd;
    pthread_mutex_unlock(&trava);
    for (int i = 0; i < n; i++)
        if (!visita(lista[i], param)) return 0;
    return 1;
}

int EnumWindows(Visita visita, intptr_t param) { return enumerar(0, visita, param); }

int EnumChildWindows(intptr_t pai, Visita visita, intptr_t param) { return enumerar(pai, visita, param); }

int IsWindow(intptr_t h) { Janela j; return achar(h, &j); }

int IsWindowVisible(intptr_t h) { Janela j; return achar(h, &j) && j.visivel; }

int IsIconic(intptr_t h) { Janela j; return achar(h, &j) && j.minimizada; }

int32_t GetWindowLongW(intptr_t h, int indice)
{
    Janela j;
    if (!achar(h, &j)) return 0;
    return (int32_t)(indice == -16 ? j.estilo : indice == -20 ? j.estiloEx : 0);
}

intptr_t GetWindow(intptr_t h, uint32_t comando)
{
    Janela j;
    if (!achar(h, &j)) return 0;
    return comando == 4 ? j.dono : comando == 3 ? j.acima : 0;
}

int GetWindowTextLengthW(intptr_t h) { Janela j; return achar(h, &j) ? utf16(j.titulo, NULL, 0) : 0; }

int GetWindowTextW(intptr_t h, uint16_t *texto, int max)
{
    Janela j;
    if (!achar(h, &j)) j.titulo[0] = 0;
    return utf16(j.titulo, texto, max);
}

int GetClassNameW(intptr_t h, uint16_t *nome, int max)
{
    Janela j;
    if (!achar(h, &j)) j.classe[0] = 0;
    return utf16(j.classe, nome, max);
}

uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid)
{
    Janela j;
    int achou = achar(h, &j);
    if (pid) *pid = achou ? j.pid : 0;
    return achou ? 1 : 0;
}

int GetWindowRect(intptr_t h, Ret *r) { Janela j; if (!achar(h, &j)) return 0; *r = j.ret; return 1; }

int GetClientRect(intptr_t h, Ret *r)
{
    Janela j;
    if (!achar(h, &j)) return 0;
    Ret zero = { 0, 0, j.cliente.r - j.cliente.l, j.cliente.b - j.cliente.t };
    *r = zero;
    return 1;
}

int ClientToScreen(intptr_t h, int32_t *ponto)
{
    Janela j;
    if (!achar(h, &j)) return 0;
    ponto[0] += j.cliente.l;
    ponto[1] += j.cliente.t;
    return 1;
}

int SetWindowPos(intptr_t h, intptr_t depois, int x, int y, int cx, int cy, uint32_t flags) { return 1; }

int AllowSetForegroundWindow(uint32_t pid) { return 1; }

int SetForegroundWindow(intptr_t h)
{
    pthread_mutex_lock(&trava);
    naFrente = h;
    pthread_mutex_unlock(&trava);
    return 1;
}

intptr_t GetForegroundWindow(void)
{
    intptr_t h;
    pthread_mutex_lock(&trava);
    ler();
    h = naFrente;
    for (int i = 0; i < nJanelas && !h; i++)
        if (janelas[i].frente) h = janelas[i].hwnd;
    pthread_mutex_unlock(&trava);
    return h;
}

uint32_t GetDpiForSystem(void)
{
    pthread_mutex_lock(&trava);
    ler();
    uint32_t d = (uint32_t)dpi;
    pthread_mutex_unlock(&trava);
    return d;
}

int32_t RtlGetVersion(uint32_t *info)
{
    pthread_mutex_lock(&trava);
    ler();
    info[1] = (uint32_t)major;
    info[2] = (uint32_t)minor;
    info[3] = (uint32_t)build;
    info[4] = 2;
    pthread_mutex_unlock(&trava);
    return 0;
}

/* DWMWA_CLOAKED is 14, DWMWA_WINDOW_CORNER_PREFERENCE 33; E_INVALIDARG for anything else. */
int32_t DwmGetWindowAttribute(intptr_t h, uint32_t atributo, int32_t *valor, uint32_t tamanho)
{
    Janela j;
    if (!achar(h, &j) || (atributo != 14 && atributo != 33)) return (int32_t)0x80070057;
    *valor = atributo == 14 ? j.encoberta : j.canto;
    return 0;
}

int32_t DwmSetWindowAttribute(intptr_t h, uint32_t atributo, const void *valor, uint32_t tamanho) { return 0; }

/* A handle is the pid times 4 plus 0x1000; a pid that no processo line nor process has gives 0
   and last error 87 (ERROR_INVALID_PARAMETER), which Mono reads from errno. */
intptr_t OpenProcess(uint32_t acesso, int herda, uint32_t pid)
{
    char exe[1024], pasta[64];
    snprintf(pasta, sizeof pasta, "/proc/%u", pid);
    if (pid != 0 && (caminho(pid, exe, sizeof exe) || access(pasta, F_OK) == 0)) return (intptr_t)pid * 4 + 0x1000;
    errno = 87;
    return 0;
}

int QueryFullProcessImageNameW(intptr_t processo, uint32_t flags, uint16_t *texto, uint32_t *tamanho)
{
    char exe[1024];
    if (processo < 0x1000 || !caminho((uint32_t)((processo - 0x1000) / 4), exe, sizeof exe)) return 0;
    *tamanho = (uint32_t)utf16(exe, texto, (int)*tamanho);
    return 1;
}

int CloseHandle(intptr_t h) { return 1; }
