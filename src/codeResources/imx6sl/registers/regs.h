/*
 * Register access for the IOMUXC configuration code that the IOMux tool generates for the i.MX6SL.
 */
#ifndef _REGS_H
#define _REGS_H

#include <stdint.h>

#define REGS_IOMUXC_BASE (0x020E0000)

/* Writes a 32-bit register. */
#define HW_REG32_WR(address, value) (*(volatile uint32_t *)(address) = (uint32_t)(value))

#endif /* _REGS_H */
