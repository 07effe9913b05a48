/* Stand-in for the Belvizo native runtime libtw_serverless.so, which can't be had here.
   check_request denies (returns 1) a request whose requestLength bytes hold "<script" in any case,
   and allows (returns 0) any other; the context is not used. */
#include <ctype.h>

unsigned char check_request(const char *request, int requestLength, const char *context, int contextLength) {
    static const char tag[] = "<script";
    for (int i = 0; i + 7 <= requestLength; i++) {
        int j = 0;
        while (j < 7 && tolower((unsigned char)request[i + j]) == tag[j]) {
            j++;
        }
        if (j == 7) {
            return 1;
        }
    }
    return 0;
}
