# DigitalOcean network: a VPC on {cidr_block} in {region}. DigitalOceanProvider fills the
# placeholders in braces.

terraform {
  required_providers {
    digitalocean = { source = "digitalocean/digitalocean" }
  }
}

provider "digitalocean" {}

resource "digitalocean_vpc" "main" {
  name     = "{resource_name}"
  region   = "{region}"
  ip_range = "{cidr_block}"
}

output "resource_id" {
  value = digitalocean_vpc.main.id
}

output "ip_range" {
  value = digitalocean_vpc.main.ip_range
}
