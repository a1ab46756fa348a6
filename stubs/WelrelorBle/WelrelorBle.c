/* Stand-in for the native plugin WelrelorBle, which on Apple platforms wraps CoreBluetooth and the
 * Keychain: a powered radio with two trainers in range and a keychain kept in memory, so that the
 * C# layer runs here. welrelor_stub_power stands for the user switching Bluetooth off and on. */
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef void (*state_callback)(int powered_on);
typedef void (*discovered_callback)(const char *device_id, const char *name, int rssi);
typedef void (*connected_callback)(const char *device_id, const char *error);
typedef void (*disconnected_callback)(const char *device_id);
typedef void (*value_callback)(const char *device_id, const char *characteristic, const unsigned char *bytes, int length);
typedef void (*result_callback)(int request_id, const char *error);

static state_callback on_state;
static discovered_callback on_discovered;
static connected_callback on_connected;
static disconnected_callback on_disconnected;
static value_callback on_value;
static result_callback on_result;

struct trainer
{
    const char *id, *name, *service, *characteristic, *short_characteristic;
    int rssi, writable, connected, subscribed;
};

/* One Fitness Machine with its Control Point (write, indicate), one Cycling Power meter with its
 * Measurement (notify only). */
static struct trainer trainers[] = {
    { "3F2A7C1E-8B4D-4E21-9C6A-1D2E3F4A5B6C", "Smart Trainer", "00001826-0000-1000-8000-00805f9b34fb",
      "00002ad9-0000-1000-8000-00805f9b34fb", "2AD9", -52, 1 },
    { "A91C5E02-47D3-4B8F-B2E6-7F0C1D9E8A34", "", "00001818-0000-1000-8000-00805f9b34fb",
      "00002a63-0000-1000-8000-00805f9b34fb", "2A63", -67, 0 },
};
#define TRAINER_COUNT (sizeof trainers / sizeof trainers[0])

static struct trainer *find_trainer(const char *id)
{
    for (size_t i = 0; id && i < TRAINER_COUNT; i++)
    {
        if (strcasecmp(trainers[i].id, id) == 0)
        {
            return &trainers[i];
        }
    }
    return NULL;
}

void welrelor_ble_init(state_callback state, discovered_callback discovered, connected_callback connected,
                       disconnected_callback disconnected, value_callback value, result_callback result)
{
    on_state = state;
    on_discovered = discovered;
    on_connected = connected;
    on_disconnected = disconnected;
    on_value = value;
    on_result = result;
    for (size_t i = 0; i < TRAINER_COUNT; i++)
    {
        trainers[i].connected = trainers[i].subscribed = 0;
    }
    on_state(1);
}

void welrelor_stub_power(int on)
{
    on_state(on);
}

/* True when the comma-separated list is empty or names the service. */
static int listed(const char *csv, const char *service)
{
    size_t length = strlen(service);
    if (csv == NULL || *csv == '\0')
    {
        return 1;
    }
    for (const char *p = csv; p != NULL; p = strchr(p, ','))
    {
        p += *p == ',';
        if (strncasecmp(p, service, length) == 0 && (p[length] == ',' || p[length] == '\0'))
        {
            return 1;
        }
    }
    return 0;
}

void welrelor_ble_scan_start(const char *services_csv)
{
    for (size_t i = 0; i < TRAINER_COUNT; i++)
    {
        if (listed(services_csv, trainers[i].service))
        {
            on_discovered(trainers[i].id, trainers[i].name, trainers[i].rssi);
        }
    }
}

void welrelor_ble_scan_stop(void)
{
    /* Every trainer in range advertised when the scan started, so nothing is left to stop. */
}

void welrelor_ble_connect(const char *device_id)
{
    struct trainer *trainer = find_trainer(device_id);
    if (trainer == NULL)
    {
        on_connected(device_id, "unknown device");
        return;
    }
    trainer->connected = 1;
    on_connected(device_id, NULL);
}

void welrelor_ble_disconnect(const char *device_id)
{
    struct trainer *trainer = find_trainer(device_id);
    if (trainer != NULL && trainer->connected)
    {
        trainer->connected = trainer->subscribed = 0;
        on_disconnected(device_id);
    }
}

/* The connected trainer that has the characteristic under the service, or NULL with *error set. */
static struct trainer *characteristic_of(const char *device_id, const char *service, const char *characteristic,
                                         const char **error)
{
    struct trainer *trainer = find_trainer(device_id);
    if (trainer == NULL || !trainer->connected)
    {
        *error = "device not connected";
        return NULL;
    }
    if (strcasecmp(trainer->service, service) != 0 || strcasecmp(trainer->characteristic, characteristic) != 0)
    {
        *error = "characteristic not found";
        return NULL;
    }
    return trainer;
}

void welrelor_ble_subscribe(int request_id, const char *device_id, const char *service, const char *characteristic)
{
    const char *error = NULL;
    struct trainer *trainer = characteristic_of(device_id, service, characteristic, &error);
    if (trainer != NULL)
    {
        trainer->subscribed = 1;
    }
    on_result(request_id, error);
}

void welrelor_ble_write(int request_id, const char *device_id, const char *service, const char *characteristic,
                        const unsigned char *bytes, int length, int with_response)
{
    const char *error = NULL;
    struct trainer *trainer = characteristic_of(device_id, service, characteristic, &error);
    if (trainer != NULL && !trainer->writable)
    {
        on_result(request_id, "characteristic not writable");
        return;
    }
    if (trainer != NULL && trainer->subscribed)
    {
        /* Control point response: request control (0x00) and set target power (0x05) succeed,
         * any other op code is not supported. */
        unsigned char op_code = length > 0 ? bytes[0] : 0xFF;
        unsigned char response[3] = { 0x80, op_code, op_code == 0x00 || op_code == 0x05 ? 0x01 : 0x02 };
        on_value(device_id, trainer->short_characteristic, response, sizeof response);
    }
    on_result(request_id, error);
}

struct item
{
    char *key, *value;
    struct item *next;
};

static struct item *items;

static struct item **find_item(const char *key)
{
    struct item **link = &items;
    /* A NULL key matches nothing. */
    while (*link != NULL && (key == NULL || strcmp((*link)->key, key) != 0))
    {
        link = &(*link)->next;
    }
    return link;
}

void welrelor_keychain_delete(const char *key)
{
    struct item **link = find_item(key);
    struct item *item = *link;
    if (item != NULL)
    {
        *link = item->next;
        free(item->key);
        free(item->value);
        free(item);
    }
}

int welrelor_keychain_set(const char *key, const char *value)
{
    if (key == NULL || value == NULL)
    {
        return -50; /* errSecParam */
    }
    welrelor_keychain_delete(key);
    struct item *item = malloc(sizeof *item);
    item->key = strdup(key);
    item->value = strdup(value);
    item->next = items;
    items = item;
    return 0;
}

char *welrelor_keychain_get(const char *key)
{
    struct item *item = *find_item(key);
    return item != NULL ? strdup(item->value) : NULL;
}

void welrelor_free(void *pointer)
{
    free(pointer);
}
